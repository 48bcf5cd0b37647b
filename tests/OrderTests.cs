using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using Dapper;
using MongoDB.Bson;
using MongoStandIn;
using MongoWebOrders.Data;
using MongoWebOrders.R2Interface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MongoWebOrders.Tests
{
    public class OrderTests
    {
        static OrderTests()
        {
            // Runs once per process, so rows seeded by an earlier run, such as Debtors id 101, are
            // not inserted a second time.
            File.Delete("webcache-tests.db");
            File.Delete("navision-tests.db");
            MongoServer.Start(ConfigurationManager.ConnectionStrings["connection-mongo-weborders"].ConnectionString);
        }

        private static void Sql(string connectionName, string sql, object args = null)
        {
            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings[connectionName].ConnectionString))
                conn.Execute(sql, args);
        }

        private static void WebCache(string sql, object args = null) => Sql("R2-WebCache", sql, args);

        /// <summary>
        /// The tests rely on each call inserting a separate order even when the debtor already has
        /// an open one: older and newer below must differ.
        /// </summary>
        private static MongoWebOrderR2Interface NewOrder(string debtorId) => new MongoWebOrderR2Interface(debtorId, "", true);

        private static MongoWebOrder Reload(MongoWebOrderR2Interface order) => new MongoWebOrderR2Interface(order.Order.Id).Order;

        /// <summary>
        /// The description is the item number, the car id and both prices are 0, and the type is 1
        /// (GLAccount) unless given; returns the new line's id.
        /// </summary>
        private static Guid AddLine(MongoWebOrderR2Interface order, string itemNo, int itemId, decimal qty, Guid parent = default, int type = 1)
            => order.InsertSaleDocLine(type, itemNo, itemId, qty, 0, itemNo, parent, 0, 0);

        [Fact]
        public void GetOrders_ReturnsOpenOrdersOfTheShop_OrAllWithIncludeClosed()
        {
            NewOrder("GET1").CloseOrder(default, null);
            var transferring = NewOrder("GET1");
            transferring.Order.Transferring = true;
            transferring.AddOrderTrailEntry("transferring");
            var transferred = NewOrder("GET1");
            transferred.Order.TransferredToNav = DateTime.UtcNow;
            transferred.AddOrderTrailEntry("transferred");
            var open = NewOrder("GET1");
            // An open order of another shop for the same debtor; GetOrders with a null shop must
            // leave it out, as it would with the empty shop code.
            new MongoWebOrderR2Interface("GET1", "SHOP", true);

            // The closed, transferring and transferred orders are all filtered out, leaving the
            // one open order.
            Assert.Equal(new[] { open.Order.Id }, MongoWebOrderR2Interface.GetOrders("GET1", null).Select(p => p.Order.Id));
            // includeClosed brings back all four orders of the empty shop code, but still not the
            // SHOP order.
            Assert.Equal(4, MongoWebOrderR2Interface.GetOrders("GET1", "", true).Count);
            Assert.Throws<ArgumentOutOfRangeException>(() => MongoWebOrderR2Interface.GetOrders("GET1", "12345678901"));
        }

        [Fact]
        public void Constructor_ReusesNewestOpenOrder_OrInsertsOne()
        {
            var older = NewOrder("REUSE1");
            // The sleeps keep the orders' timestamps apart, so which order is newest never comes
            // down to a tie.
            Thread.Sleep(10);
            var newer = NewOrder("REUSE1");
            Thread.Sleep(10);
            // Newest of all but closed, so it must not be reused.
            NewOrder("REUSE1").CloseOrder(default, null);
            Assert.Equal(newer.Order.Id, new MongoWebOrderR2Interface("REUSE1", "").Order.Id);
            Thread.Sleep(10);
            // A change to the older order makes it the most recently changed, and reuse follows
            // it: the newest open order is judged by its last change, not by its creation.
            older.AddOrderTrailEntry("touched");
            Assert.Equal(older.Order.Id, new MongoWebOrderR2Interface("REUSE1", "").Order.Id);

            var created = Reload(new MongoWebOrderR2Interface("REUSE2", "SHOP"));
            // A new order is expected to carry exactly one trail entry, from source R2INTERFACE.
            Assert.Equal(("REUSE2", "SHOP", "R2INTERFACE"), (created.DebtorId, created.OEShopCode, created.Trail.Single().Source));
            Assert.Throws<ArgumentOutOfRangeException>(() => new MongoWebOrderR2Interface("REUSE2", "12345678901"));
        }

        [Fact]
        public void LoadById_FindsOrder_AndRefusesUnknownId()
        {
            Assert.Equal("LOAD1", new MongoWebOrderR2Interface(NewOrder("LOAD1").Order.Id).Order.DebtorId);
            var unknown = ObjectId.GenerateNewId().ToString();
            // An unknown id fails with a NullReferenceException whose message names the id.
            var e = Assert.Throws<NullReferenceException>(() => new MongoWebOrderR2Interface(unknown));
            Assert.Equal("Cannot find any order with mongo-id " + unknown, e.Message);
        }

        [Fact]
        public void DirectDeliveryOrder_ReadsSupplierFromWebCache()
        {
            // Suppliers rows hold a code and a nullable flag: 0 must give
            // IsDirectDeliveryToPrivatePossible false and NULL must give true; a code with no row,
            // as " " below, gives false.
            WebCache("INSERT INTO Suppliers VALUES ('SUPNO', 0), ('SUPNULL', NULL)");
            var stored = Reload(new MongoWebOrderR2Interface("DD1", "SUPNO", new DateTime(2026, 5, 17, 15, 30, 0)));
            Assert.Equal(("DD1", "SUPNO", false), (stored.DebtorId, stored.Supplier, stored.IsDirectDeliveryToPrivatePossible));
            // The time of day passed to the constructor is dropped from DirectDeliveryDate.
            Assert.Equal(new DateTime(2026, 5, 17), stored.DirectDeliveryDate);
            Assert.True(Reload(new MongoWebOrderR2Interface("DD1", "SUPNULL", DateTime.Today)).IsDirectDeliveryToPrivatePossible);
            Assert.False(Reload(new MongoWebOrderR2Interface("DD1", " ", DateTime.Today)).IsDirectDeliveryToPrivatePossible);
        }

        [Fact]
        public void CloseOrder_MakesOrderReadOnly()
        {
            var order = NewOrder("CLOSE1");
            Assert.True(order.IsOpenForChange());
            // Closes with default accuracy, an agreed date whose time of day is dropped, and a
            // note.
            order.CloseOrder(default, new DateTime(2026, 6, 1, 13, 0, 0), "agreed");
            var stored = Reload(order);
            Assert.Equal((true, "agreed"), (stored.ReadyToInsert, stored.AgreedNote));
            Assert.Equal(new DateTime(2026, 6, 1), stored.AgreedDeliveryDate);
            Assert.False(new MongoWebOrderR2Interface(order.Order.Id).IsOpenForChange());
            // The same object in memory refuses changes once it is closed, not only a freshly
            // loaded copy.
            Assert.Throws<ReadOnlyException>(() => order.SetCarrier("GLS"));
            Assert.Throws<ReadOnlyException>(() => order.Delete());
        }

        [Fact]
        public void Delete_RemovesOrder()
        {
            var order = NewOrder("DEL1");
            var id = order.Order.Id;
            order.Delete();
            // After Delete, loading by the id fails the same way as for an id that was never used.
            Assert.Throws<NullReferenceException>(() => new MongoWebOrderR2Interface(id));
        }

        [Fact]
        public void UpdateTexts_StoresTexts_AndSplitsRemarksIntoLinesOfAtMostFifty()
        {
            var order = NewOrder("TEXT1");
            // Twelve 9-letter words: five fit in 49 characters and a sixth would make 59, so the
            // remarks split into 5, 5 and 2 words.
            order.UpdateTexts("ref", string.Join(" ", Enumerable.Repeat("abcdefghi", 12)), "Ann", null);
            var stored = Reload(order);
            // A null delivery message is stored as an empty string.
            Assert.Equal(("ref", "Ann", ""), (stored.Reference, stored.OrderedBy, stored.DeliveryMessage));
            Assert.Equal(new[] { 5, 5, 2 }, stored.Remarks.Select(p => p.Split(' ').Length));

            order.UpdateDeliveryMessage("at the door");
            Assert.Equal("at the door", Reload(order).DeliveryMessage);
        }

        [Fact]
        public void TextLengthLimits_AreRefused()
        {
            var order = NewOrder("TEXT2");
            // The limits are 30 characters for the reference, 8000 for remarks, 100 for
            // ordered-by, 35 for the delivery message, 50 for the payment type and 100 for the
            // transaction id; each case is one character over.
            Assert.Throws<ArgumentOutOfRangeException>(() => order.UpdateTexts(new string('r', 31), null, null, null));
            Assert.Throws<ArgumentOutOfRangeException>(() => order.UpdateTexts(null, new string('n', 8001), null, null));
            Assert.Throws<ArgumentOutOfRangeException>(() => order.UpdateTexts(null, null, new string('o', 101), null));
            Assert.Throws<ArgumentOutOfRangeException>(() => order.UpdateTexts(null, null, null, new string('d', 36)));
            Assert.Throws<ArgumentOutOfRangeException>(() => order.UpdateDeliveryMessage(new string('d', 36)));
            Assert.Throws<ArgumentOutOfRangeException>(() => order.UpdateTransaction(new string('p', 51), DateTime.Today, "T"));
            Assert.Throws<ArgumentOutOfRangeException>(() => order.UpdateTransaction("card", DateTime.Today, new string('t', 101)));
            // Refused calls leave the trail with only the entry made on creation.
            Assert.Single(Reload(order).Trail);
        }

        [Fact]
        public void UpdateTransactionAndDelivery_AreStored_AndNullDeliveryRefused()
        {
            var order = NewOrder("PAY1");
            order.UpdateTransaction("card", new DateTime(2026, 3, 4, 10, 11, 12), "T-1");
            order.UpdateDelivery("Name", "Att", "Street 1", "", "1234", "City", "a@b.dk", "DK", "Per");
            var stored = Reload(order);
            // PaymentDateTime keeps only the date.
            Assert.Equal(("card", new DateTime(2026, 3, 4), "T-1"), (stored.PaymentType, stored.PaymentDateTime, stored.TransactionId));
            Assert.Equal(("Name", "Att", "Street 1", "", "1234", "City", "a@b.dk"),
                (stored.DeliveryName, stored.DeliveryName2, stored.DeliveryAddress, stored.DeliveryAddress2, stored.DeliveryZipcode, stored.DeliveryCity, stored.Email));
            Assert.Equal("DK", stored.DeliveryCountry);
            // A call with a null second delivery name is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => order.UpdateDelivery("Name", null, "", "", "", "", "", "", ""));
        }

        [Fact]
        public void ConvertFromDirectDelivery_RepricesLinesForNewDebtor_AndDropsUnpriced()
        {
            WebCache("INSERT INTO Suppliers VALUES ('SUPCONV', 1)");
            // Each row gives a debtor, an item and three prices; the expected new price is the
            // lowest one that is not -1: P1 min(100, 80) = 80, P2 90, P3 min(100, 95, 90) = 90, P4
            // 50. P5 is priced only for CONV1, so its line is dropped.
            WebCache("INSERT INTO PriceInfo VALUES ('CONV2', 'P1', 100, 80, -1), ('CONV2', 'P2', 100, -1, 90), ('CONV2', 'P3', 100, 95, 90), ('CONV2', 'P4', 50, 60, 70), ('CONV1', 'P5', 10, -1, -1)");
            var order = new MongoWebOrderR2Interface("CONV1", "SUPCONV", DateTime.Today);
            foreach (var itemNo in new[] { "P1", "P2", "P3", "P4", "P5" }) AddLine(order, itemNo, 0, 1);

            order.ConvertFromDirectDelivery("CONV2");
            var stored = Reload(order);
            Assert.Equal(("CONV2", null, null), (stored.DebtorId, stored.Supplier, stored.DirectDeliveryDate));
            Assert.Equal(new[] { "P1 80", "P2 90", "P3 90", "P4 50" }, stored.OrderLines.Select(p => $"{p.ItemNo} {p.SalesPrice:0}"));

            // With Supplier already cleared, a second conversion keeps the four lines even though
            // CONV3 has no prices.
            order.ConvertFromDirectDelivery("CONV3");
            Assert.Equal(4, Reload(order).OrderLines.Count);
        }

        [Fact]
        public void FreightUpdateHead_TakesDebtorsCarrier_AndFreightFromStatisticsGroups()
        {
            // Debtor 101 gets agent 201 (GLS) and delivery code UFRANKO with the delivery lock
            // set; debtor 102 gets FRANKO, unlocked.
            WebCache(@"INSERT INTO Debtors VALUES (101, 'FRT1'), (102, 'FRT2');
                INSERT INTO ShippingAgents VALUES (201, 'GLS', 1);
                INSERT INTO DebtorInfo VALUES (101, 'UFRANKO', 1, 201, 0), (102, 'FRANKO', 0, 201, 0);");
            var groups = new[] { 1, 2, 3, 4, 8, 6, 5 };
            // Item i gets amount 10^i and MultiplyWith 2, in statistics groups 1, 2, 3, 4, 8, 6
            // and 5 in that order, so the amounts run from 1 to 1000000.
            for (var i = 0; i < groups.Length; i++)
                WebCache("INSERT INTO FreightInfo VALUES (@id, @no, @group, 2, @amount, 0, 0, NULL)", new { id = 300 + i, no = "F" + i, group = groups[i], amount = Math.Pow(10, i) });

            var order = NewOrder("FRT1");
            for (var i = 0; i < groups.Length; i++) AddLine(order, "F" + i, 300 + i, 3);
            order.FreightUpdateHead();
            var stored = Reload(order);
            Assert.Equal(("GLS", "UFRANKO", true), (stored.Carrier, stored.DeliveryCode, stored.DeliveryLocked));
            // 66666 = 2 × 3 × (1 + 10 + 100 + 1000 + 10000): the lines of groups 1, 2, 3, 4 and 8
            // count with MultiplyWith 2 and quantity 3, while F5 and F6 add nothing.
            Assert.Equal((66666m, 66666m), (stored.FreightCostprice, stored.FreightSalesprice));

            var fallback = NewOrder("FRT2");
            AddLine(fallback, "F5", 305, 3);
            AddLine(fallback, "F6", 306, 3);
            fallback.SetCarrier("OWN");
            // With the carrier locked, FreightUpdateHead must keep OWN rather than the debtor's
            // GLS.
            fallback.SetCarrierLocked(true);
            fallback.FreightUpdateHead();
            stored = Reload(fallback);
            Assert.Equal(("OWN", "FRANKO", false), (stored.Carrier, stored.DeliveryCode, stored.DeliveryLocked));
            // 2000000 equals F6's amount of 1000000 times its MultiplyWith of 2, without the
            // quantity of 3; the sales price stays 0.
            Assert.Equal((2000000m, 0m), (stored.FreightCostprice, stored.FreightSalesprice));
        }

        [Fact]
        public void FreightAddFreightLine_KeepsOneFreightLine_NumberedByCarrier()
        {
            var order = NewOrder("FL1");
            order.SetCarrier("TNTI");
            order.FreightAddFreightLine(45, "Freight");
            Assert.Equal("04101", order.GetFreightLines().Single().ItemNo);
            order.SetCarrier("GLS");
            // Null keeps the price of 45 already set; carrier GLS switches the item to 04100, and
            // the description is replaced.
            order.FreightAddFreightLine(null, "Freight 2");
            // Still a single line, which after reload is still a MongoWebFreightLine, with
            // quantity 1.
            var line = Assert.IsType<MongoWebFreightLine>(Assert.Single(Reload(order).OrderLines));
            Assert.Equal(("04100", 45m, "Freight 2", 1m), (line.ItemNo, line.SalesPrice, line.Description, line.Quantity));
        }

        [Fact]
        public void CalcFreightExtraCharge_ChargesItemWeightAtDebtorsCarrierPrice()
        {
            // Item 401 has gross weight 5, net weight 3 and statistics group 2; item 402 has a
            // group but no FreightInfo row.
            WebCache("INSERT INTO FreightInfo VALUES (401, 'X401', 2, 1, 0, 5, 3, 'ALT'); INSERT INTO ItemStatisticsGroup VALUES ('401', 2), ('402', 2)");
            Sql("connection-navision", "INSERT INTO DebtorCarrierPrices VALUES ('XC1', 'GLS', 2.5)");
            var order = NewOrder("XC1");
            AddLine(order, "X401", 401, 2, type: 2);
            // Item 9000001 has neither a statistics group row nor a FreightInfo row; like the
            // type-1 FEE line, it adds nothing and raises no error.
            AddLine(order, "GROUP", 9000001, 5, type: 2);
            AddLine(order, "FEE", 0, 5);
            // 15 = quantity 2 × net weight 3 × 2.5 per kilo; the gross weight would give 25.
            Assert.Equal(15m, order.CalcFreightExtraCharge("GLS"));
            // There is no DHL price row for XC1, so the charge is 0.
            Assert.Equal(0m, order.CalcFreightExtraCharge("DHL"));
            order.SetCarrier("GLS");
            // Without an argument, the order's own carrier is used.
            Assert.Equal(15m, order.CalcFreightExtraCharge());

            AddLine(order, "X402", 402, 1, type: 2);
            // An item with a statistics group but no FreightInfo row makes the whole calculation
            // fail.
            Assert.Equal("Freight Info not found for X402", Assert.Throws<Exception>(() => order.CalcFreightExtraCharge()).Message);
        }

        [Fact]
        public void InsertSaleDocLine_StoresLine_WithFactorPerParentUnit()
        {
            WebCache("INSERT INTO ItemStatisticsGroup VALUES ('501', 3)");
            var order = NewOrder("INS1");
            // Arguments: type, item number, item id, quantity, car id, description, parent, sales
            // price, cost price.
            var parent = order.InsertSaleDocLine(2, "I501", 501, 2, 7, "Tyre", Guid.Empty, 100, 60);
            var child = AddLine(order, "FEE", 0, 8, parent);
            AddLine(order, "ORPHAN", 0, 8, Guid.NewGuid());
            var stored = Reload(order);
            Assert.Equal((parent, 2, "I501", 501, "Tyre", 7), (stored.OrderLines[0].LineId, stored.OrderLines[0].LineType, stored.OrderLines[0].ItemNo, stored.OrderLines[0].ItemId, stored.OrderLines[0].Description, stored.OrderLines[0].CarId));
            Assert.Equal((2m, 2f, 100m, 60m, 1m), (stored.OrderLines[0].Quantity, stored.OrderLines[0].RequestQuantity, stored.OrderLines[0].SalesPrice, stored.OrderLines[0].CostPrice, stored.OrderLines[0].MultiplyQuantityByParent));
            // The child's factor is its quantity per parent unit: 8 / 2 = 4.
            Assert.Equal((child, parent, 4m), (stored.OrderLines[1].LineId, stored.OrderLines[1].ParentLineId, stored.OrderLines[1].MultiplyQuantityByParent));
            // A parent id that matches no line leaves the factor at 1.
            Assert.Equal(1m, stored.OrderLines[2].MultiplyQuantityByParent);
        }

        [Fact]
        public void LineEdits_AreStored()
        {
            var order = NewOrder("EDIT1");
            var a = AddLine(order, "A", 0, 1);
            var b = AddLine(order, "B", 0, 1);
            // Delivery dates keep only the date part.
            order.UpdateSaleDocLineDeliveryDate(new DateTime(2026, 7, 1, 9, 0, 0), a);
            order.UpdateLine(b, 12.5m, new DateTime(2026, 7, 2, 9, 0, 0), "B2");
            order.SetLineParent(b, a);
            order.MoveLineToBottom(a);
            var stored = Reload(order);
            Assert.Equal(new[] { b, a }, stored.OrderLines.Select(p => p.LineId));
            Assert.Equal((12.5m, new DateTime(2026, 7, 2), "B2", a), (stored.OrderLines[0].SalesPrice, stored.OrderLines[0].ScheduledDeliveryDate, stored.OrderLines[0].Description, stored.OrderLines[0].ParentLineId));
            Assert.Equal(new DateTime(2026, 7, 1), stored.OrderLines[1].ScheduledDeliveryDate);

            order.RemoveAllLines();
            Assert.Empty(Reload(order).OrderLines);
        }

        [Fact]
        public void SetLineQuantity_RescalesTheWholeTreeFromItsRoot()
        {
            var order = NewOrder("QTY1");
            var root = AddLine(order, "R", 0, 2);
            var child = AddLine(order, "C", 0, 8, root);
            AddLine(order, "G", 0, 4, child);
            AddLine(order, "O", 0, 5);
            // Setting the child's 8 to 16 is a factor of 2, applied from the root: root 2 → 4,
            // child 8 → 16, grandchild 4 → 8, while the unrelated line keeps 5.
            order.SetLineQuantity(child, 16);
            Assert.Equal(new[] { 4m, 16m, 8m, 5m }, Reload(order).OrderLines.Select(p => p.Quantity));
        }

        [Fact]
        public void RemoveLine_RemovesItsChildrenToo()
        {
            var order = NewOrder("REM1");
            var root = AddLine(order, "R", 0, 1);
            AddLine(order, "G", 0, 1, AddLine(order, "C", 0, 1, root));
            var other = AddLine(order, "O", 0, 1);
            // Removing the root takes its child and grandchild with it; the unrelated line stays.
            order.RemoveLine(root);
            Assert.Equal(new[] { other }, Reload(order).OrderLines.Select(p => p.LineId));
        }

        [Fact]
        public void HeadSetters_AreStored()
        {
            var order = NewOrder("HEAD1");
            order.SetOrderNoFromMyWheels(4711);
            order.SetNeutralShipping(true);
            order.SetIsReferenceRequired(true);
            order.SetUseStandardPrices(true);
            order.SetCarrierLocked(true);
            order.SetDeliveryLocked(true);
            order.SetCarrier("GLS");
            order.SetDeliveryCode("UFRANKO");
            var stored = Reload(order);
            // One number fills three fields: the numeric id, the external document number as text,
            // and a reference built from it.
            Assert.Equal((4711, "4711", "MyWheels #4711"), (stored.MwNumericOrderId, stored.ExternalDocumentNumber, stored.Reference));
            Assert.Equal((true, true, true, true, true), (stored.NeutralShipping, stored.IsReferenceRequired, stored.UseStandardPrices, stored.CarrierLocked, stored.DeliveryLocked));
            Assert.Equal(("GLS", "UFRANKO"), (stored.Carrier, stored.DeliveryCode));
            // SetReferenceRequired writes the same field as SetIsReferenceRequired.
            order.SetReferenceRequired(false);
            Assert.False(Reload(order).IsReferenceRequired);
        }

        [Fact]
        public void TrailAndRemarkEntries_AreStored()
        {
            var order = NewOrder("TRAIL1");
            order.AddOrderTrailEntry("note");
            order.AddUserflowEntry("clicked");
            order.AddOrderRemarkEntry("call first", email: true);
            var stored = Reload(order);
            // Skip(1) passes over the creation entry; the two calls differ only in the source they
            // record.
            Assert.Equal(new[] { "R2INTERFACE note", "UserFlow clicked" }, stored.Trail.Skip(1).Select(p => $"{p.Source} {p.Text}"));
            var remark = Assert.Single(stored.OrderRemarks);
            // Flags not named in the call are false.
            Assert.Equal(("call first", false, true, false), (remark.Remark, remark.System, remark.Email, remark.Popup));
        }
    }
}
