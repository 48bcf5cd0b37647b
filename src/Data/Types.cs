/*
 * Small types stored inside an order: a trail entry of source and text, a remark with three flags,
 * and the enums that its lines and agreed date use.
 */
namespace MongoWebOrders.Data
{
    public class Trail
    {
        public Trail(string source, string text)
        {
            Source = source;
            Text = text;
        }

        public string Source { get; set; }
        public string Text { get; set; }
    }

    public class OrderRemark
    {
        public OrderRemark(string remark, bool system, bool email, bool popup)
        {
            Remark = remark;
            System = system;
            Email = email;
            Popup = popup;
        }

        public string Remark { get; set; }
        public bool System { get; set; }
        public bool Email { get; set; }
        public bool Popup { get; set; }
    }

    /// <summary>Navision's sales line types, by their option values.</summary>
    public enum SalesLineTypes
    {
        /// <summary>
        /// Kept as these numbers in MongoWebOrderLine.LineType, which is a plain int.
        /// </summary>
        GLAccount = 1,
        Item = 2
    }

    public enum MongoInventoryKind
    {
    }

    public enum DeliveryAccuracy
    {
    }
}
