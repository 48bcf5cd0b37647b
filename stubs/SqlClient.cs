// Stand-in for SQL Server's System.Data.SqlClient: SqlConnection and SqlCommand derive from
// Microsoft.Data.Sqlite's classes, so Dapper's calls run on the SQLite file that the connection
// string names. That file is attached as the schemas r2, price and inventory, and the tables of
// schema.sql are created where missing. The two stored procedures the library calls are run as
// SELECTs kept here, with each table-valued parameter loaded into a temporary table of its name.
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : SqliteConnection
    {
        private static readonly string schema = new StreamReader(typeof(SqlConnection).Assembly.GetManifestResourceStream("schema.sql")).ReadToEnd();

        public SqlConnection(string connectionString) : base(connectionString) { }

        public override void Open()
        {
            base.Open();
            var command = base.CreateCommand();
            command.CommandText = "ATTACH DATABASE @file AS r2; ATTACH DATABASE @file AS price; ATTACH DATABASE @file AS inventory;" + schema;
            command.Parameters.AddWithValue("@file", DataSource);
            command.ExecuteNonQuery();
        }

        public override SqliteCommand CreateCommand() => new SqlCommand { Connection = this };
    }

    public class SqlCommand : SqliteCommand
    {
        private static readonly Dictionary<string, string> procedures = new Dictionary<string, string>
        {
            ["exec price.[PriceInfo - GetByItemIds]"] = @"SELECT p.ItemId, p.ItemPrice, p.SalesPrice1, p.SalesPrice2
FROM PriceInfo p INNER JOIN temp.itemNos t ON t.ItemNo = p.ItemId WHERE p.DebtorNo = @DebtorNo",
            ["exec inventory.[FreightInfo - GetByItemIds]"] = @"SELECT f.ItemNo, f.StatGroup, f.MultiplyWith, f.FreightAmount, f.GrossWeight, f.NetWeight, f.AltItemId
FROM FreightInfo f INNER JOIN temp.itemIds t ON t.ItemId = f.ItemId",
        };

        public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
        {
            var procedure = procedures.Keys.FirstOrDefault(p => CommandText.StartsWith(p, StringComparison.OrdinalIgnoreCase));
            if (procedure != null)
            {
                foreach (var parameter in Parameters.Cast<SqliteParameter>().Where(p => p.Value is DataTable).ToList())
                {
                    loadTable(parameter.ParameterName.TrimStart('@'), (DataTable)parameter.Value);
                    Parameters.Remove(parameter);
                }
                CommandText = procedures[procedure];
            }
            return base.ExecuteReader(behavior);
        }

        private void loadTable(string name, DataTable table)
        {
            var columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            var command = Connection.CreateCommand();
            command.CommandText = $"DROP TABLE IF EXISTS temp.[{name}]; CREATE TEMP TABLE [{name}] ({string.Join(", ", columns)})";
            command.ExecuteNonQuery();
            command.CommandText = $"INSERT INTO temp.[{name}] VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})";
            foreach (DataRow row in table.Rows)
            {
                command.Parameters.Clear();
                for (var i = 0; i < columns.Count; i++) command.Parameters.AddWithValue("@p" + i, row[i]);
                command.ExecuteNonQuery();
            }
        }
    }
}
