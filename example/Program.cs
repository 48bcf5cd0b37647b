// The host's part: starts the MongoDB stand-in, fills the SQLite WebCache, then runs a few of the
// library's calls on a new order and prints it.
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using Dapper;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoStandIn;
using MongoWebOrders.Data;
using MongoWebOrders.R2Interface;

// Starts the SQLite cache from an empty file on each run, so the rows inserted below are the only
// ones the order sees.
File.Delete("webcache.db");
MongoServer.Start(ConfigurationManager.ConnectionStrings["connection-mongo-weborders"].ConnectionString);

using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["R2-WebCache"].ConnectionString))
{
    conn.Execute("INSERT INTO Debtors VALUES (@id, @debtorNo)", new { id = 1, debtorNo = "10000" });
    conn.Execute("INSERT INTO ShippingAgents VALUES (@id, @code, @freightRequired)", new { id = 1, code = "GLS", freightRequired = true });
    conn.Execute("INSERT INTO DebtorInfo VALUES (@customerId, @deliveryCode, @deliveryLocked, @shippingAgentId, @shippingAgentLocked)",
        new { customerId = 1, deliveryCode = "UFRANKO", deliveryLocked = false, shippingAgentId = 1, shippingAgentLocked = false });
    // Dapper runs the INSERT once for each element of the array, giving items 101 and 102 their
    // statistics groups.
    conn.Execute("INSERT INTO ItemStatisticsGroup VALUES (@itemId, @statGroup)", new[] { new { itemId = 101, statGroup = 2 }, new { itemId = 102, statGroup = 5 } });
    conn.Execute("INSERT INTO FreightInfo VALUES (@itemId, @itemNo, @statGroup, @multiplyWith, @freightAmount, @grossWeight, @netWeight, @altItemId)", new[]
    {
        new { itemId = 101, itemNo = "TYRE-205", statGroup = 2, multiplyWith = 1.0, freightAmount = 12.5, grossWeight = 9.5, netWeight = 9.0, altItemId = "T205" },
        new { itemId = 102, itemNo = "VALVE", statGroup = 5, multiplyWith = 1.0, freightAmount = 5.0, grossWeight = 0.1, netWeight = 0.1, altItemId = "V" }
    });
}

// Debtor "10000" is the Debtors row with id 1 seeded above; the shop code is empty.
var order = new MongoWebOrderR2Interface("10000", "", true);
order.InsertSaleDocLine((int)SalesLineTypes.Item, "TYRE-205", 101, 4, 0, "Tyre 205/55 R16", Guid.Empty, 450, 300);
order.InsertSaleDocLine((int)SalesLineTypes.Item, "VALVE", 102, 4, 0, "Valve", Guid.Empty, 20, 8);
order.FreightUpdateHead();
order.FreightAddFreightLine(null, "Freight");
Console.WriteLine(order.Order.ToJson(new JsonWriterSettings { Indent = true }));
// Closing marks the order ReadyToInsert and read-only, with default delivery accuracy and no
// agreed date.
order.CloseOrder(default, null);
