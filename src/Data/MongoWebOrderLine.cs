/*
 * One order line; lines form a tree through ParentLineId, and Guid.Empty or a parent id that
 * matches no line makes a line a root. Root and ChangeQuantityByFactor walk that tree through
 * Order, so on a line whose Order is unset they act on that line alone.
 */
using System;
using System.Linq;
using MongoDB.Bson.Serialization.Attributes;

namespace MongoWebOrders.Data
{
    /// <summary>
    /// Lets a line stored as a MongoWebFreightLine be read back as that class.
    /// </summary>
    [BsonKnownTypes(typeof(MongoWebFreightLine))]
    public class MongoWebOrderLine
    {
        public Guid LineId { get; set; }
        public Guid ParentLineId { get; set; }
        public int LineType { get; set; }
        public string ItemNo { get; set; }
        public int ItemId { get; set; }
        public string Description { get; set; }
        public decimal Quantity { get; set; }
        public float RequestQuantity { get; set; }
        public decimal MultiplyQuantityByParent { get; set; }
        public decimal CostPrice { get; set; }
        public decimal SalesPrice { get; set; }
        public DateTime ScheduledDeliveryDate { get; set; }
        public int CarId { get; set; }
        public MongoInventoryKind? InventoryKind { get; set; }

        [BsonIgnore]
        internal MongoWebOrder Order { get; set; }

        /// <summary>The top line of this line's ParentLineId chain among its order's lines.</summary>
        [BsonIgnore]
        public MongoWebOrderLine Root => Order?.OrderLines.FirstOrDefault(p => p.LineId == ParentLineId)?.Root ?? this;

        public void SetQuantity(float quantity)
        {
            RequestQuantity = quantity;
            Quantity = (decimal)quantity;
        }

        /// <summary>Multiplies the quantity of this line and of all its child lines by the factor.</summary>
        public void ChangeQuantityByFactor(float factor)
        {
            // Scales from RequestQuantity, not Quantity: a request of 8 with factor 2 becomes 16,
            // and then each child is scaled by 2 in turn.
            SetQuantity(RequestQuantity * factor);
            Order?.OrderLines.Where(p => p.ParentLineId == LineId).ToList().ForEach(p => p.ChangeQuantityByFactor(factor));
        }
    }

    public class MongoWebFreightLine : MongoWebOrderLine
    {
    }
}
