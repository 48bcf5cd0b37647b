/*
 * A web order as kept in the WebOrders collection: head fields for debtor, delivery, payment,
 * freight and agreed dates, plus a trail, remarks and the order lines. The string Id is stored as
 * a BSON ObjectId, so an Id that is set must be a 24-hex-digit ObjectId string. Lines are linked
 * to their order only through the OrderLines getter, and that link is what lets a line's Root and
 * ChangeQuantityByFactor see the other lines.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;

namespace MongoWebOrders.Data
{
    public class MongoWebOrder
    {
        [BsonId, BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public string CreationSource { get; set; }
        public string DebtorId { get; set; }
        public string OEShopCode { get; set; }
        public bool Transferring { get; set; }
        public DateTime TransferredToNav { get; set; }
        public bool ReadyToInsert { get; set; }
        public string NavOrderNo { get; set; }
        public string Supplier { get; set; }
        public DateTime? DirectDeliveryDate { get; set; }
        public bool IsDirectDeliveryToPrivatePossible { get; set; }
        public string Reference { get; set; }
        public string DeliveryMessage { get; set; }
        public List<string> Remarks { get; set; } = new List<string>();
        public string OrderedBy { get; set; }
        public string PaymentType { get; set; }
        public DateTime PaymentDateTime { get; set; }
        public string TransactionId { get; set; }
        public string DeliveryName { get; set; }
        public string DeliveryName2 { get; set; }
        public string DeliveryAddress { get; set; }
        public string DeliveryAddress2 { get; set; }
        public string DeliveryZipcode { get; set; }
        public string DeliveryCity { get; set; }
        public string Email { get; set; }
        public string DeliveryCountry { get; set; }
        public string Carrier { get; set; }
        public bool CarrierLocked { get; set; }
        public string DeliveryCode { get; set; }
        public bool DeliveryLocked { get; set; }
        public decimal FreightSalesprice { get; set; }
        public decimal FreightCostprice { get; set; }
        public int MwNumericOrderId { get; set; }
        public string ExternalDocumentNumber { get; set; }
        public bool NeutralShipping { get; set; }
        public bool IsReferenceRequired { get; set; }
        public bool UseStandardPrices { get; set; }
        public DeliveryAccuracy AgreedDeliveryDateAccuracy { get; set; }
        public DateTime? AgreedDeliveryDate { get; set; }
        public string AgreedNote { get; set; }
        public List<Trail> Trail { get; set; } = new List<Trail>();
        /// <summary>
        /// Stays null on a new order, and on a loaded one that has none, unlike Remarks and Trail.
        /// </summary>
        public List<OrderRemark> OrderRemarks { get; set; }

        private List<MongoWebOrderLine> orderLines = new List<MongoWebOrderLine>();

        /// <summary>The order's lines; each line handed out knows this order, for Root and ChangeQuantityByFactor.</summary>
        public List<MongoWebOrderLine> OrderLines
        {
            get
            {
                // Order is not stored in BSON, so a loaded or newly assigned list has no
                // back-links; setting them on every read also links lines added to the list since
                // the last read.
                orderLines.ForEach(p => p.Order = this);
                return orderLines;
            }
            set => orderLines = value;
        }

        /// <summary>A copy of the line, with every value, as the line class that its statistics group calls for.</summary>
        public static MongoWebOrderLine CloneOrderLineToProperType(MongoWebOrderLine line, int statGroup)
        {
            // The copy is a round trip through BSON, so its class comes from the discriminator
            // written for the line's runtime type: a MongoWebFreightLine stays one. The copy's
            // Order is null until it is read through an order's OrderLines.
            return BsonSerializer.Deserialize<MongoWebOrderLine>(line.ToBsonDocument());
        }
    }
}
