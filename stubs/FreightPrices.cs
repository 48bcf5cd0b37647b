// Stand-in for the Navision.FreightPrices library: the debtor's price per kilo for a carrier is
// read from the table DebtorCarrierPrices of the connection-navision database (through the
// SqlConnection stand-in) and charged on the lines' total weight. No price row, no charge.
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;

namespace Navision.FreightPrices
{
    public class DocumentLine
    {
        public enum LineTypes { }

        public decimal Quantity { get; set; }
        public string AltItemNo { get; set; }
        public string ItemNo { get; set; }
        public LineTypes LineType { get; set; }
        public int StatisticsGroup { get; set; }
        public decimal WeightPerQty { get; set; }
    }

    public static class FreightPrices
    {
        public static class DebtorCarrierPrices
        {
            public static decimal CalcFreightEkstraCharge(string debtorNo, string carrier, List<DocumentLine> lines, out decimal totalWeight)
            {
                totalWeight = lines.Sum(p => p.Quantity * p.WeightPerQty);
                using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["connection-navision"].ConnectionString))
                {
                    conn.Open();
                    var command = conn.CreateCommand();
                    command.CommandText = "SELECT PricePerKg FROM DebtorCarrierPrices WHERE DebtorNo = @debtorNo AND Carrier = @carrier";
                    command.Parameters.AddWithValue("@debtorNo", debtorNo);
                    command.Parameters.AddWithValue("@carrier", (object)carrier ?? System.DBNull.Value);
                    var pricePerKg = command.ExecuteScalar();
                    return pricePerKg == null ? 0 : totalWeight * System.Convert.ToDecimal(pricePerKg);
                }
            }
        }
    }
}
