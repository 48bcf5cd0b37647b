/*
 * Wraps one web order stored in a MongoDB collection and edits it step by step until it is handed
 * over, reading prices, freight data, item statistics groups and debtor settings from a SQL Server
 * cache through Dapper. Each instance loads or creates its order in a constructor and keeps it in
 * _order. Every public change edits that object in memory, appends a Trail entry and writes the
 * whole order back through saveOrder. Most mutating methods first call testOpen, so once
 * CloseOrder sets ReadyToInsert, or the order is marked transferring or transferred, they throw
 * ReadOnlyException. Freight takes two steps: FreightUpdateHead computes and stores cost and sales
 * freight on the head, and FreightAddFreightLine then copies those stored values into a single
 * freight line.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using MongoDB.Driver;
using MongoWebOrders.Data;
using Navision.FreightPrices;

#pragma warning disable 1591

namespace MongoWebOrders.R2Interface
{
    public class MongoWebOrderR2Interface
    {
        /// <summary>
        /// Names of connection strings that are looked up in the application configuration each
        /// time a collection or SQL connection is made. They are public static and writable, so
        /// assigning one changes where every later instance connects.
        /// </summary>
        public static string WebOrdersConnectionStringName = "connection-mongo-weborders";
        public static string NavConnectionStringName = "connection-navision";
        public static string WebCacheConnectionStringName = "R2-WebCache";

        /// <summary>
        /// Returns a wrapper for each order of one debtor and shop code. Without includeClosed,
        /// only orders that are not transferring, not transferred and not ready to insert are
        /// returned. Each match is loaded a second time through the id constructor, so every result
        /// opens its own collection and runs its own lookup.
        /// </summary>
        public static List<MongoWebOrderR2Interface> GetOrders(string debtorId, string oeShopCode, bool includeClosed = false)
        {
            // A null shop code is matched as the empty string, which is the same value saveOrder
            // stores in place of null, so both forms find the same orders.
            if (oeShopCode == null) oeShopCode = string.Empty;
            // The 10-character limit is checked before any database access, so an over-long code
            // throws without running a query.
            if (oeShopCode.Length > 10)
                throw new ArgumentOutOfRangeException(nameof(oeShopCode), oeShopCode, "Max. length 10");

            var mongoCollection = new MongoWebOrderCollection(ConfigurationManager.ConnectionStrings[WebOrdersConnectionStringName].ConnectionString, true);

            return (includeClosed
                ? mongoCollection.Collection.Find(p => p.DebtorId == debtorId && p.OEShopCode == oeShopCode).ToList()
                : mongoCollection.Collection.Find(p => p.DebtorId == debtorId && p.OEShopCode == oeShopCode && !p.Transferring && p.TransferredToNav == DateTime.MinValue && p.ReadyToInsert == false).ToList()
            ).Select(p => new MongoWebOrderR2Interface(p.Id)).ToList();
        }

        /// <summary>
        /// _collection is set once per instance; _order holds the working copy that every method
        /// edits before saveOrder writes it.
        /// </summary>
        private readonly MongoWebOrderCollection _collection;
        private MongoWebOrder _order;

        /// <summary>
        /// Every member reaches the order through this getter, so after Delete sets _order to null
        /// any further call on the instance throws here.
        /// </summary>
        public MongoWebOrder Order
        {
            get
            {
                if (_order == null) throw new NullReferenceException("Order is null. It has probably been deleted.");
                return _order;
            }
        }

        /// <summary>
        /// Loads an existing order by its Mongo id and throws at once if none exists, so a
        /// constructed instance never starts with a null order.
        /// </summary>
        public MongoWebOrderR2Interface(string mongoId)
        {
            _collection = new MongoWebOrderCollection(ConfigurationManager.ConnectionStrings[WebOrdersConnectionStringName].ConnectionString, true);
            _order = _collection.GetById(mongoId);
            if (_order == null) throw new NullReferenceException("Cannot find any order with mongo-id " + mongoId);
        }

        /// <summary>
        /// Reuses the most recently modified open order for the debtor and shop code, or inserts a
        /// fresh one when none is found or createNew is true. Calling it twice without createNew
        /// therefore returns the same order rather than creating two.
        /// </summary>
        public MongoWebOrderR2Interface(string debtorId, string oeShopCode = "", bool createNew = false)
        {
            if (oeShopCode == null) oeShopCode = string.Empty;
            if (oeShopCode.Length > 10)
                throw new ArgumentOutOfRangeException(nameof(oeShopCode), oeShopCode, "Max. length 10");

            _collection = new MongoWebOrderCollection(ConfigurationManager.ConnectionStrings[WebOrdersConnectionStringName].ConnectionString, true);
            _order = createNew
                ? null
                : _collection
                    .Collection
                    .Find(p =>
                        p.DebtorId == debtorId &&
                        p.OEShopCode == oeShopCode &&
                        !p.Transferring &&
                        p.TransferredToNav == DateTime.MinValue &&
                        p.ReadyToInsert == false
                    ).Sort(Builders<MongoWebOrder>.Sort.Descending(p => p.Modified))
                    .FirstOrDefault();
            // Returning here leaves the found order unchanged; only the creation path below writes
            // to the database.
            if (_order != null) return;

            _order = new MongoWebOrder
            {
                Created = DateTime.UtcNow,
                Modified = DateTime.UtcNow,
                DebtorId = debtorId,
                OEShopCode = oeShopCode,
                CreationSource = "R2INTERFACE"
            };
            Order.Trail.Add(new Trail("R2INTERFACE", $"Created order. Debtor {debtorId} OEShop {oeShopCode}"));
            // The new order is inserted immediately, so it exists in the collection even if no
            // other method is ever called on this instance.
            _collection.Collection.InsertOne(Order);
        }

        /// <summary>
        /// Creates and inserts a new direct delivery order for a supplier, with no shop code and no
        /// search for an existing order. The delivery date keeps only its calendar day, and whether
        /// private direct delivery is possible is looked up for the supplier before the insert.
        /// </summary>
        public MongoWebOrderR2Interface(string debtorId, string directDeliverySupplier, DateTime directDeliveryDate)
        {
            _order = new MongoWebOrder
            {
                Created = DateTime.UtcNow,
                Modified = DateTime.UtcNow,
                DebtorId = debtorId,
                CreationSource = "R2INTERFACE",
                OEShopCode = string.Empty
            };
            Order.DebtorId = debtorId;
            Order.Supplier = directDeliverySupplier;
            Order.DirectDeliveryDate = DateTime.SpecifyKind(directDeliveryDate.Date, DateTimeKind.Utc); //yes, we need to specify utc at midnight
            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings[WebCacheConnectionStringName].ConnectionString))
            {
                conn.Open();
                // A blank supplier gives false without a query. Otherwise getDirectPrivatePossible
                // decides, and a supplier missing from the cache makes it throw, so in that case
                // no order is inserted.
                Order.IsDirectDeliveryToPrivatePossible = !string.IsNullOrWhiteSpace(directDeliverySupplier) && getDirectPrivatePossible(directDeliverySupplier, conn);
            }

            // The Mongo collection is created only after the SQL lookup has succeeded, just before
            // the insert.
            _collection = new MongoWebOrderCollection(ConfigurationManager.ConnectionStrings[WebOrdersConnectionStringName].ConnectionString, true);
            _collection.Collection.InsertOne(Order);
        }

        /// <summary>
        /// An order is open only while all four markers are unset: not ready to insert, not
        /// transferring, no transfer time (DateTime.MinValue means none) and no NavOrderNo.
        /// CloseOrder sets the first of these, so from then on this returns false.
        /// </summary>
        public bool IsOpenForChange() => !Order.ReadyToInsert && !Order.Transferring && Order.TransferredToNav == DateTime.MinValue && Order.NavOrderNo == null;

        /// <summary>
        /// Deletes the order document by id and then drops the in-memory copy. A closed order
        /// throws before anything is deleted.
        /// </summary>
        public void Delete()
        {
            testOpen();
            _collection.Collection.DeleteOne(Builders<MongoWebOrder>.Filter.Eq(p => p.Id, Order.Id));
            _order = null;
        }
        private void testOpen()
        {
            if (!IsOpenForChange()) throw new ReadOnlyException("Order already transferred to Navision and is now read only.");
        }

        /// <summary>
        /// Central write path for all changes. It refreshes Modified in UTC and replaces a null
        /// OEShopCode with the empty string, so the shop code filters in GetOrders and the
        /// constructor still match the order.
        /// </summary>
        private void saveOrder()
        {
            Order.Modified = DateTime.UtcNow;
            if (Order.OEShopCode == null) Order.OEShopCode = string.Empty;
            _collection.Save(Order);
        }

        /// <summary>
        /// Checks all four lengths before touching the order, so a too-long argument leaves the
        /// order unchanged. Notes are stored as Remarks lines of at most 50 characters each and
        /// replace any earlier remarks; null notes clear them.
        /// </summary>
        public void UpdateTexts(string reference, string notes, string orderedBy, string deliveryMessage)
        {
            testOpen();

            if (deliveryMessage?.Length > 35) throw new ArgumentOutOfRangeException(nameof(deliveryMessage), "Max 35 because that is the length of the field in Nav");
            if (orderedBy?.Length > 100) throw new ArgumentOutOfRangeException(nameof(orderedBy));
            if (notes?.Length > 8000) throw new ArgumentOutOfRangeException(nameof(notes));
            if (reference?.Length > 30) throw new ArgumentOutOfRangeException(nameof(reference));

            // Only the delivery message is turned from null into the empty string; a null
            // reference or orderedBy is stored as null.
            if (deliveryMessage == null) deliveryMessage = string.Empty;
            Order.Reference = reference;
            Order.DeliveryMessage = deliveryMessage;
            Order.Remarks.Clear();
            Order.Remarks.AddRange(splitLineOnWordsLength(notes, 50));
            Order.OrderedBy = orderedBy;
            Order.Trail.Add(new Trail("R2INTERFACE", $"UpdateTexts Ref:{reference} Note:{notes} Ord.By:{orderedBy} Del.Msg:{deliveryMessage}"));

            saveOrder();
        }
        private static IEnumerable<string> splitLineOnWordsLength(string input, int maxLength)
        {
            if (input == null) return new List<string>();
            // The lambda below captures charCount and lineNo and changes them. This only works
            // because ToList enumerates once, in order. Deferred or repeated enumeration would give
            // different groups.
            int charCount = 0;
            int lineNo = 0;
            return input
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .GroupBy(p =>
                {
                    // A word that would make the line longer than maxLength starts the next line.
                    if (charCount > 0 && charCount + p.Length > maxLength) { lineNo++; charCount = 0; }
                    // The +1 counts the joining space, so charCount plus the next word's length is
                    // exactly the joined line length if that word is added.
                    charCount += p.Length + 1;
                    return lineNo;
                })
                .Select(p => string.Join(" ", p))
                .ToList();
        }

        /// <summary>
        /// Unlike UpdateTexts, this touches only the delivery message; null is stored as the empty
        /// string and the same 35-character limit applies.
        /// </summary>
        public void UpdateDeliveryMessage(string deliveryMessage)
        {
            testOpen();
            if (deliveryMessage?.Length > 35) throw new ArgumentOutOfRangeException(nameof(deliveryMessage));
            Order.DeliveryMessage = deliveryMessage ?? string.Empty;
            Order.Trail.Add(new Trail("R2INTERFACE", $"UpdateDeliveryMessage Del.msg:{deliveryMessage}"));
            saveOrder();
        }

        /// <summary>
        /// Both strings must be non-null, because their Length is read before any other check.
        /// </summary>
        public void UpdateTransaction(string paymentType, DateTime paymentDateTime, string transactionId)
        {
            testOpen();

            if (paymentType.Length > 50) throw new ArgumentOutOfRangeException(nameof(paymentType));
            if (transactionId.Length > 100) throw new ArgumentOutOfRangeException(nameof(transactionId));

            Order.PaymentType = paymentType;
            // SpecifyKind relabels the date without converting it, so only the calendar day of
            // paymentDateTime is stored; for example, 14:30 becomes 00:00 of the same day marked
            // UTC. The trail text keeps the full value that was passed in.
            Order.PaymentDateTime = DateTime.SpecifyKind(paymentDateTime.Date, DateTimeKind.Utc); //yes, we need to specify utc at midnight
            Order.TransactionId = transactionId;
            Order.Trail.Add(new Trail("R2INTERFACE", $"UpdateTransaction Pay.Type:{paymentType}, DT:{paymentDateTime}, Tran.id:{transactionId}"));
            saveOrder();
        }

        /// <summary>
        /// Overwrites every delivery address field in one step. Empty strings are allowed and
        /// stored, but any null argument throws before the order changes. personOrderenBy appears
        /// only in the trail text.
        /// </summary>
        public void UpdateDelivery(string name, string attention, string address1, string address2, string postalCode, string city, string email, string countryCode, string personOrderenBy)
        {
            testOpen();

            if (new List<string> { name, attention, address1, address2, postalCode, city, email, countryCode, personOrderenBy }.Any(p => p == null)) throw new ArgumentException($"No arguments may be null");


            Order.DeliveryName = name;
            Order.DeliveryName2 = attention;
            Order.DeliveryAddress = address1;
            Order.DeliveryAddress2 = address2;
            Order.DeliveryZipcode = postalCode;
            Order.DeliveryCity = city;
            Order.Email = email;
            Order.DeliveryCountry = countryCode;
            Order.Trail.Add(new Trail("R2INTERFACE", $"UpdateDelivery {name}/{attention}, {address1} {address2}, {postalCode} {city} - {email}, {countryCode}, {personOrderenBy}"));
            saveOrder();
        }
        /// <summary>
        /// Turns a direct delivery order into a normal order for debtorNo by clearing the direct
        /// delivery date, the supplier and the carrier lock. When the order was a direct delivery,
        /// each line is repriced from the cache for the new debtor, and lines with no price info
        /// are removed together with their child lines.
        /// </summary>
        public void ConvertFromDirectDelivery(string debtorNo)
        {
            testOpen();
            // Read before the date is cleared on the next line; this flag is the only record of
            // whether repricing is needed.
            bool wasDirectDelivery = Order.DirectDeliveryDate != null;
            Order.DirectDeliveryDate = null;
            Order.Supplier = null;
            Order.CarrierLocked = false;
            // Set before getPriceInfo, which reads Order.DebtorId, so the prices returned are
            // those for the new debtor.
            Order.DebtorId = debtorNo;
            if (wasDirectDelivery)
            {
                using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings[WebCacheConnectionStringName].ConnectionString))
                {
                    conn.Open();

                    // Prices are fetched for every line's ItemNo regardless of line type, so any
                    // line without a price row, of any type, is removed below.
                    var priceInfo = getPriceInfo(Order.OrderLines.Select(p => p.ItemNo), conn);

                    // Lines to drop are collected first and removed after ForEach, because
                    // List.ForEach throws if the list changes while it runs.
                    var toRemove = new List<MongoWebOrderLine>();
                    Order.OrderLines.ForEach(p =>
                    {
                        if (!priceInfo.ContainsKey(p.ItemNo))
                        {
                            toRemove.Add(p);
                            return;
                        }

                        var pi = priceInfo[p.ItemNo];
                        // A -1 price is replaced by a very large value only for comparison, so a
                        // missing other price never blocks a candidate. Example: with ItemPrice
                        // 100, SalesPrice1 90 and SalesPrice2 -1, comparePrice2 is 9999999999 and
                        // 90 is chosen.
                        var comparePrice1 = pi.SalesPrice1 == -1 ? 9999999999M : pi.SalesPrice1;
                        var comparePrice2 = pi.SalesPrice2 == -1 ? 9999999999M : pi.SalesPrice2;

                        // Picks the lower of the two positive special prices when it is below
                        // ItemPrice; ties go to SalesPrice1. Example: with ItemPrice 100,
                        // SalesPrice1 95 and SalesPrice2 80, 95 fails against 80, then 80 is
                        // chosen. A SalesPrice1 of exactly 0 makes comparePrice1 0, so neither
                        // special price passes and ItemPrice is used.
                        if (pi.SalesPrice1 > 0 && pi.SalesPrice1 <= comparePrice2 && pi.SalesPrice1 < pi.ItemPrice)
                        {
                            p.SalesPrice = pi.SalesPrice1;
                            return;
                        }

                        if (pi.SalesPrice2 > 0 && pi.SalesPrice2 <= comparePrice1 && pi.SalesPrice2 < pi.ItemPrice)
                        {
                            p.SalesPrice = pi.SalesPrice2;
                            return;
                        }

                        p.SalesPrice = pi.ItemPrice;
                    });
                    // RemoveLine also removes child lines and saves after each removal, so the
                    // order is written once per removed line before the final saveOrder below.
                    foreach (var e in toRemove)
                    {
                        RemoveLine(e.LineId);
                    }
                }
                Order.Trail.Add(new Trail("R2INTERFACE", $"ConvertFromDirectDelivery (head+lines) DebtorNo:{debtorNo}"));
            }
            else
            {
                Order.Trail.Add(new Trail("R2INTERFACE", $"ConvertFromDirectDelivery (head only) DebtorNo:{debtorNo}"));
            }
            saveOrder();
        }

        /// <summary>
        /// Recomputes the freight amounts on the order head from the cache and refreshes carrier
        /// and delivery settings from the debtor record. The cost is the sum over lines in
        /// statistics groups 1, 2, 3, 4 and 8. The sales price equals that cost only for delivery
        /// code UFRANKO and is 0 otherwise.
        /// </summary>
        public void FreightUpdateHead()
        {
            testOpen();
            decimal freightAmount = 0;
            decimal freightSales = 0;
            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings[WebCacheConnectionStringName].ConnectionString))
            {
                conn.Open();
                var fi = getFreightInfo(Order.OrderLines.Select(p => p.ItemId), conn);
                // The debtor info is null when the debtor is not found in the cache; the order
                // then keeps its own carrier and delivery settings.
                var di = getDebtorInfo(Order.DebtorId, conn);

                if (di != null)
                {
                    // A carrier lock on the order keeps its carrier. Delivery lock and delivery
                    // code are taken from the debtor record whenever that record is found.
                    if (!Order.CarrierLocked)
                    {
                        Order.Carrier = di.Carrier;
                    }
                    Order.DeliveryLocked = di.DeliveryLocked;
                    Order.DeliveryCode = di.DeliveryCode;
                }
                var statGroupsToCount = new[] { 1, 2, 3, 4, 8 };
                foreach (var line in Order.OrderLines)
                {
                    // The freight data is keyed by ItemNo even though it was queried by ItemId, so
                    // a line is counted only if its ItemNo matches a returned row.
                    if (!fi.ContainsKey(line.ItemNo)) continue;
                    if (!statGroupsToCount.Contains(fi[line.ItemNo].StatGroup)) continue;

                    // Example: a group 1 line with Quantity 4, MultiplyWith 1 and FreightAmount
                    // 2.5 adds 10.
                    freightAmount += line.Quantity * fi[line.ItemNo].MultiplyWith * fi[line.ItemNo].FreightAmount;
                }
                if (freightAmount == 0)
                {
                    //so, none found in 1,2,3,4 or 8, is there at least one in group 5?
                    var line = Order.OrderLines.FirstOrDefault(p => fi.ContainsKey(p.ItemNo) && fi[p.ItemNo].StatGroup == 5);
                    if (line != null)
                    {
                        // Only the first group 5 line counts and its quantity is ignored, so the
                        // fallback amount is one unit of MultiplyWith times FreightAmount.
                        freightAmount = fi[line.ItemNo].MultiplyWith * fi[line.ItemNo].FreightAmount;
                    }
                }
                // Reads the DeliveryCode that may have just been replaced from the debtor record
                // above, so that update must stay before this line.
                freightSales = freightAmount > 0 && Order.DeliveryCode == "UFRANKO" ? freightAmount : 0;
            }

            Order.FreightSalesprice = freightSales;
            Order.FreightCostprice = freightAmount;
            Order.Trail.Add(new Trail("R2INTERFACE", $"FreightUpdateHead"));
            saveOrder();
        }

        /// <summary>
        /// Creates or updates the single freight line from the head freight values.
        /// FreightUpdateHead should run first, because the line's cost comes from FreightCostprice
        /// as last stored. A non-null shippingFee replaces the head sales freight before it is
        /// copied to the line.
        /// </summary>
        public void FreightAddFreightLine(decimal? shippingFee, string shippingText)
        {
            testOpen();
            if (shippingFee != null)
            {
                Order.FreightSalesprice = shippingFee.Value;
            }

            // SingleOrDefault throws if the order already holds more than one freight line.
            var freightLine = GetFreightLines().SingleOrDefault();
            if (freightLine == null)
            {
                //new
                freightLine = new MongoWebFreightLine
                {
                    LineId = Guid.NewGuid(),
                    LineType = (int)SalesLineTypes.GLAccount
                };
                freightLine.SetQuantity(1);
                Order.OrderLines.Add(freightLine);
            }

            //update
            freightLine.ItemNo = Order.Carrier == "TNTI" ? "04101" : "04100";
            freightLine.CostPrice = Order.FreightCostprice;
            freightLine.SalesPrice = Order.FreightSalesprice;
            freightLine.Description = shippingText;
            Order.Trail.Add(new Trail("R2INTERFACE", $"FreightAddFreightLine ShippingFee:{shippingFee}, ShippingText:{shippingText}"));
            saveOrder();
        }

        /// <summary>
        /// Returns the freight lines as a new list, but the line objects are the ones held by the
        /// order, so edits to them change the order.
        /// </summary>
        public List<MongoWebFreightLine> GetFreightLines()
        {
            return Order.OrderLines.Where(p => p is MongoWebFreightLine).Cast<MongoWebFreightLine>().ToList();
        }

        /// <summary>
        /// Builds document lines for the item lines and passes them to
        /// FreightPrices.DebtorCarrierPrices.CalcFreightEkstraCharge for the order's debtor;
        /// carrier overrides the order's carrier when given. This method only reads: it neither
        /// checks the open state nor saves.
        /// </summary>
        public decimal CalcFreightExtraCharge(string carrier = null)
        {
            var ls = new List<DocumentLine>();
            Dictionary<string, freightInfo> freightInfos;
            using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings[WebCacheConnectionStringName].ConnectionString))
            {
                conn.Open();

                freightInfos = getFreightInfo(Order.OrderLines.Where(x => x.LineType == (int)SalesLineTypes.Item).Select(p => p.ItemId), conn);
            }

            // Lines with ItemId of 9000000 or more are left out of the calculation. Any remaining
            // item line without freight data throws instead of being skipped.
            foreach (var e in Order.OrderLines.Where(x => x.LineType == (int)SalesLineTypes.Item && x.ItemId < 9000000))
            {
                if (!freightInfos.ContainsKey(e.ItemNo)) throw new Exception("Freight Info not found for " + e.ItemNo);

                ls.Add(new DocumentLine
                {
                    Quantity = e.Quantity,
                    AltItemNo = freightInfos[e.ItemNo].AltItemId,
                    ItemNo = e.ItemNo,
                    LineType = (DocumentLine.LineTypes)e.LineType,
                    StatisticsGroup = freightInfos[e.ItemNo].StatGroup,
                    WeightPerQty = freightInfos[e.ItemNo].NetWeight
                });
            }

            return FreightPrices.DebtorCarrierPrices.CalcFreightEkstraCharge(Order.DebtorId, carrier ?? Order.Carrier, ls, out _);
        }

        /// <summary>
        /// Stores the numeric order number three ways: as the numeric id, as its decimal string for
        /// the external document number, and inside the reference text. This overwrites any
        /// reference set earlier by UpdateTexts.
        /// </summary>
        public void SetOrderNoFromMyWheels(int orderNo)
        {
            testOpen();
            Order.MwNumericOrderId = orderNo;
            Order.ExternalDocumentNumber = orderNo.ToString();
            Order.Reference = "MyWheels #" + orderNo;
            Order.Trail.Add(new Trail("R2INTERFACE", $"SetOrderNoFromMyWheels OrderNo:{orderNo}"));
            saveOrder();
        }

        /// <summary>
        /// The simple setters below all follow the same order: open check, assign, trail entry,
        /// save. A closed order throws before anything changes.
        /// </summary>
        public void SetNeutralShipping(bool neutralShipping)
        {
            testOpen();
            Order.NeutralShipping = neutralShipping;
            Order.Trail.Add(new Trail("R2INTERFACE", $"SetNeutralShipping NeutralShipping:{neutralShipping}"));
            saveOrder();
        }

        public void SetIsReferenceRequired(bool isReferenceRequired)
        {
            testOpen();
            Order.IsReferenceRequired = isReferenceRequired;
            Order.Trail.Add(new Trail("R2INTERFACE", $"SetIsReferenceRequired IsReferenceRequired:{isReferenceRequired}"));
            saveOrder();
        }

        public void SetUseStandardPrices(bool useStandardPrices)
        {
            testOpen();
            Order.UseStandardPrices = useStandardPrices;
            Order.Trail.Add(new Trail("R2INTERFACE", $"SetUseStandardPrices UseStandardPrices:{useStandardPrices}"));
            saveOrder();
        }

        /// <summary>
        /// Single throws if lineId does not match exactly one line, before anything is stored.
        /// </summary>
        public void UpdateSaleDocLineDeliveryDate(DateTime itemsAvailableDate, Guid orderLineId)
        {
            testOpen();
            Order.OrderLines.Single(p => p.LineId == orderLineId).ScheduledDeliveryDate = DateTime.SpecifyKind(itemsAvailableDate.Date, DateTimeKind.Utc);
            Order.Trail.Add(new Trail("R2INTERFACE", $"UpdateSaleDocLineDeliveryDate OrderLineId:{orderLineId}, ItemsAvailableDate:{itemsAvailableDate}"));
            saveOrder();
        }

        /// <summary>
        /// Adds one line and returns its new id. For a child line, MultiplyQuantityByParent is the
        /// ratio of its quantity to the parent's; for example, qty 4 under a parent with quantity 2
        /// gives 2. An empty or unknown parent id leaves it at 1, and a parent quantity of 0 throws
        /// DivideByZeroException.
        /// </summary>
        public Guid InsertSaleDocLine(int typeId, string itemNo, int itemId, decimal qty, int carId, string description, Guid parentLineId, decimal salesPrice, decimal costPrice, MongoInventoryKind? inventoryKind = null)
        {
            testOpen();

            var lineId = Guid.NewGuid();
            var multiplyQuantityByParent = 1.0M;
            if (parentLineId != Guid.Empty)
            {
                var parent = Order.OrderLines.SingleOrDefault(x => x.LineId == parentLineId);
                if (parent != null)
                {
                    multiplyQuantityByParent = qty / parent.Quantity;
                }
            }

            var line = new MongoWebOrderLine
            {
                LineId = lineId,
                LineType = typeId,
                ParentLineId = parentLineId,
                MultiplyQuantityByParent = multiplyQuantityByParent,
                ItemNo = itemNo,
                ItemId = itemId,
                Description = description,
                CostPrice = costPrice,
                SalesPrice = salesPrice,
                ScheduledDeliveryDate = DateTime.MinValue,
                CarId = carId,
                InventoryKind = inventoryKind
            };
            line.SetQuantity((float)qty);

            itemInfo info;
            // Group items and non-item lines skip the cache and get statistics group 0; only item
            // lines are looked up.
            if (isGroupItem(itemId))
            {
                info = itemInfo.Default(itemNo);
            }
            else if (typeId != (int)SalesLineTypes.Item)
            {
                info = itemInfo.Default(itemNo);
            }
            else
            {
                using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings[WebCacheConnectionStringName].ConnectionString))
                {
                    conn.Open();

                    // An item missing from the cache gets statistics group 0 too.
                    info = getItemInfo(itemId, conn) ?? itemInfo.Default(itemNo);
                }
            }

            // The line and its statistics group go to CloneOrderLineToProperType, and only the
            // line it returns is added to the order.
            var correctTypeLine = MongoWebOrder.CloneOrderLineToProperType(line, info.StatGroup);

            Order.OrderLines.Add(correctTypeLine);
            Order.Trail.Add(new Trail("R2INTERFACE", $"InsertSaleDocLine type:{correctTypeLine.GetType()} typeId:{typeId} itemNo:{itemNo}, qty:{qty}, salesPrice:{salesPrice}, costPrice:{costPrice}"));
            saveOrder();
            return lineId;
        }

        /// <summary>
        /// Result row of sqlItemInfo. Default gives group 0 and reuses the item number as ItemId
        /// for lines that are not looked up.
        /// </summary>
        private class itemInfo
        {
            public string ItemId { get; set; }
            public int StatGroup { get; set; }
            public static itemInfo Default(string itemNo)
            {
                return new itemInfo()
                {
                    StatGroup = 0,
                    ItemId = itemNo
                };
            }
        }

        /// <summary>
        /// Row of the price procedure, keyed by ItemId in getPriceInfo. A price of -1 marks a
        /// missing special price in ConvertFromDirectDelivery.
        /// </summary>
        private class priceInfo
        {
            public string ItemId { get; set; }
            public decimal ItemPrice { get; set; }
            public decimal SalesPrice1 { get; set; }
            public decimal SalesPrice2 { get; set; }
        }
        /// <summary>
        /// Row of the freight procedure. getFreightInfo keys it by ItemNo, which is how
        /// FreightUpdateHead and CalcFreightExtraCharge look lines up.
        /// </summary>
        private class freightInfo
        {
            public string ItemNo { get; set; }
            public int StatGroup { get; set; }
            public decimal MultiplyWith { get; set; }
            public decimal FreightAmount { get; set; }
            public decimal GrossWeight { get; set; }
            public decimal NetWeight { get; set; }
            public string AltItemId { get; set; }
        }

        /// <summary>
        /// Row of sqlDebtorInfo; Dapper fills these properties from the column aliases in that
        /// query.
        /// </summary>
        private class debtorInfo
        {
            public string Debtor { get; set; }
            public string DeliveryCode { get; set; }
            public string Carrier { get; set; }
            public bool DeliveryLocked { get; set; }
            public bool CarrierLocked { get; set; }
            public bool FreightRequired { get; set; }
        }

        /// <summary>
        /// The inner joins mean a debtor without debtor info or without a shipping agent returns no
        /// row, which getDebtorInfo turns into null.
        /// </summary>
        private const string sqlDebtorInfo = @"SELECT d.DebtorNo Debtor, deb.DeliveryCode DeliveryCode, sa.Code Carrier, deb.DeliveryLocked DeliveryLocked, deb.ShippingAgentLocked CarrierLocked, sa.FreightRequired FreightRequired
FROM [r2].[DebtorInfo] as deb
INNER JOIN [price].[Debtors] d on d.Id = deb.CustomerId
INNER JOIN [r2].[ShippingAgents] as sa ON sa.Id = deb.ShippingAgentId
WHERE d.DebtorNo = @debtorNo";

        /// <summary>
        /// StatisticsGroup is aliased to StatGroup so Dapper can fill itemInfo. The parameter is
        /// named itemNo but receives the numeric item id.
        /// </summary>
        private const string sqlItemInfo = @"SELECT ItemId, StatisticsGroup StatGroup FROM [inventory].[ItemStatisticsGroup] WHERE [ItemId]=@itemNo";
        private const string sqlGetDirectPrivatePossible = @"SELECT kreditor.DirectToPrivatePossible DirekteLevTilPrivat FROM [r2].[Suppliers] kreditor WHERE kreditor.Code = @supplier";


        /// <summary>
        /// Single throws when the supplier has no row, and a row with a null value counts as true.
        /// </summary>
        private static bool getDirectPrivatePossible(string supplier, IDbConnection openConn)
        {
            return openConn.Query<bool?>(sqlGetDirectPrivatePossible, new { supplier }).Single() ?? true;
        }

        /// <summary>
        /// Returns null when no row matches and throws when more than one does.
        /// </summary>
        private static itemInfo getItemInfo(int itemId, IDbConnection openConn)
        {
            return openConn.Query<itemInfo>(sqlItemInfo, new { itemNo = itemId }).SingleOrDefault();
        }

        /// <summary>
        /// This is an instance method because it reads the order's current DebtorId; the procedure
        /// also gets today's local date. Duplicate ItemId rows in the result would make
        /// ToDictionary throw.
        /// </summary>
        private Dictionary<string, priceInfo> getPriceInfo(IEnumerable<string> itemNos, IDbConnection openConn)
        {
            var tvp = getItemNoTableValueParameter(itemNos);
            return openConn.Query<priceInfo>("exec price.[PriceInfo - GetByItemIds] @DebtorNo,  @today, @itemNos",
                new
                {
                    DebtorNo = this.Order.DebtorId,
                    today = DateTime.Today,
                    itemNos = tvp
                }).ToDictionary(p => p.ItemId, p => p);
        }

        /// <summary>
        /// Each id is sent once through a table-valued parameter. Duplicate ItemNo rows in the
        /// result would make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, freightInfo> getFreightInfo(IEnumerable<int> itemIds, IDbConnection openConn)
        {
            var tvp = getItemIdTableValueParameter(itemIds);
            return openConn.Query<freightInfo>("exec inventory.[FreightInfo - GetByItemIds] @itemIds", new { itemIds = tvp }).ToDictionary(p => p.ItemNo, p => p);
        }

        private static debtorInfo getDebtorInfo(string debtorId, IDbConnection openConn)
        {
            return openConn.Query<debtorInfo>(sqlDebtorInfo, new { debtorNo = debtorId }).SingleOrDefault();
        }

        /// <summary>
        /// Builds the table for the [tvpItemNo] type, and its column layout must match that SQL
        /// table type. Distinct removes repeated numbers, so lines sharing an item are sent once.
        /// </summary>
        private static SqlMapper.ICustomQueryParameter getItemNoTableValueParameter(IEnumerable<string> itemNos)
        {
            var table = new DataTable();
            table.Columns.Add("ItemNo", typeof(string));
            foreach (var e in itemNos.Distinct())
            {
                table.Rows.Add(e);
            }
            return table.AsTableValuedParameter("[tvpItemNo]");
        }

        /// <summary>
        /// Does the same for numeric ids and the [tvpItemId] type.
        /// </summary>
        private static SqlMapper.ICustomQueryParameter getItemIdTableValueParameter(IEnumerable<int> itemIds)
        {
            var table = new DataTable();
            table.Columns.Add("ItemId", typeof(int));
            foreach (var e in itemIds.Distinct())
            {
                table.Rows.Add(e);
            }
            return table.AsTableValuedParameter("[tvpItemId]");
        }
        /// <summary>
        /// Ids above 9000000 are treated as group items by InsertSaleDocLine and skip the cache
        /// lookup.
        /// </summary>
        private bool isGroupItem(int itemId)
        {
            return itemId > 9000000;
        }


        /// <summary>
        /// Moves a line to the end of OrderLines; an unknown id does nothing and saves nothing.
        /// This method and the other line, trail and remark methods below that do not call testOpen
        /// also change an order that is closed.
        /// </summary>
        public void MoveLineToBottom(Guid lineId)
        {
            var line = Order.OrderLines.FirstOrDefault(x => x.LineId == lineId);
            if (line == null) return;
            Order.OrderLines.Remove(line);
            Order.OrderLines.Add(line);
            saveOrder();
        }
        /// <summary>
        /// Trail entries written here carry the same source label as the automatic entries;
        /// AddUserflowEntry differs only in its source label.
        /// </summary>
        public void AddOrderTrailEntry(string text)
        {
            Order.Trail.Add(new Trail("R2INTERFACE", text));
            saveOrder();
        }
        public void AddUserflowEntry(string text)
        {
            Order.Trail.Add(new Trail("UserFlow", text));
            saveOrder();
        }
        /// <summary>
        /// OrderRemarks may be null on a stored order, so the list is created on first use.
        /// </summary>
        public void AddOrderRemarkEntry(string remark, bool system = false, bool email = false, bool popup = false)
        {
            if (Order.OrderRemarks == null)
            {
                Order.OrderRemarks = new List<OrderRemark>();
            }
            Order.OrderRemarks.Add(new OrderRemark(remark, system, email, popup));
            saveOrder();
        }
        /// <summary>
        /// Throws if lineId matches no line or several. When price, day and description already
        /// match, it returns without a trail entry or save. The date is compared after being cut to
        /// midnight UTC, so a different time on the same day counts as unchanged.
        /// </summary>
        public void UpdateLine(Guid lineId, decimal salesPrice, DateTime deliveryDate, string description)
        {
            var line = Order.OrderLines.Single(x => x.LineId == lineId);
            var deliveryDateUtc = DateTime.SpecifyKind(deliveryDate.Date, DateTimeKind.Utc); //yes, we need to specify utc at midnight
            if (line.SalesPrice == salesPrice && line.ScheduledDeliveryDate == deliveryDateUtc && line.Description == description) return;
            line.SalesPrice = salesPrice;
            line.ScheduledDeliveryDate = deliveryDateUtc;
            line.Description = description;
            Order.Trail.Add(new Trail("R2INTERFACE", $"UpdateLine lineId:{lineId}, salesPrice:{salesPrice}, deliveryDate:{deliveryDate}, description:{description}"));
            saveOrder();
        }

        /// <summary>
        /// Applies the ratio of new to requested quantity to line.Root through
        /// ChangeQuantityByFactor, rather than to the line itself. For example, RequestQuantity 4
        /// and newQty 8 give factor 2. An unknown id does nothing.
        /// </summary>
        public void SetLineQuantity(Guid lineId, float newQty)
        {
            var line = Order.OrderLines.SingleOrDefault(x => x.LineId == lineId);
            if (line == null) return;
            var factor = newQty / line.RequestQuantity;
            line.Root.ChangeQuantityByFactor(factor);
            Order.Trail.Add(new Trail("R2INTERFACE", $"SetLineQuantity lineId:{lineId}, qty:{newQty}, factor:{factor}"));
            saveOrder();
        }

        /// <summary>
        /// Only ParentLineId changes. MultiplyQuantityByParent keeps the value set when the line
        /// was inserted, and the new parent is not checked to exist.
        /// </summary>
        public void SetLineParent(Guid lineId, Guid newParentId)
        {
            var line = Order.OrderLines.SingleOrDefault(x => x.LineId == lineId);
            if (line == null) return;
            line.ParentLineId = newParentId;
            Order.Trail.Add(new Trail("R2INTERFACE", $"SetLineParent lineId:{lineId}, newParentId:{newParentId}"));
            saveOrder();
        }
        /// <summary>
        /// Removes child lines first, depth first, then the line itself. Each call adds its own
        /// trail entry and save, so removing a parent with two children writes three entries and
        /// three saves. An unknown id still writes a trail entry and saves.
        /// </summary>
        public void RemoveLine(Guid lineId)
        {
            var allWithParent = Order.OrderLines.Where(x => x.ParentLineId == lineId).ToList();
            foreach (var line in allWithParent)
            {
                RemoveLine(line.LineId);
            }
            Order.OrderLines.RemoveAll(x => x.LineId == lineId);
            Order.Trail.Add(new Trail("R2INTERFACE", $"RemoveLine lineId:{lineId}"));
            saveOrder();
        }

        /// <summary>
        /// The trail entry records the line count before the list is cleared.
        /// </summary>
        public void RemoveAllLines()
        {
            Order.Trail.Add(new Trail("R2INTERFACE", $"RemoveAllLines {Order.OrderLines.Count}"));
            Order.OrderLines.Clear();
            saveOrder();
        }

        /// <summary>
        /// Final step of editing. It stores the agreed delivery accuracy, day and note, then sets
        /// ReadyToInsert. That closes the order, so later guarded calls throw and the open-order
        /// lookups no longer find it. A null desired date stores null.
        /// </summary>
        public void CloseOrder(DeliveryAccuracy deliveryDateDesiredAccuracy, DateTime? deliveryDateDesired, string agreedNote = null)
        {
            testOpen();
            Order.AgreedDeliveryDateAccuracy = deliveryDateDesiredAccuracy;
            Order.AgreedDeliveryDate = deliveryDateDesired == null ? null : DateTime.SpecifyKind(deliveryDateDesired.Value.Date, DateTimeKind.Utc); // yes, we need to specify utc at midnight
            Order.AgreedNote = agreedNote;
            Order.Trail.Add(new Trail("R2INTERFACE", $"CloseOrder deliveryDateDesiredAccuracy:{deliveryDateDesiredAccuracy}, deliveryDateDesired:{deliveryDateDesired}"));
            Order.ReadyToInsert = true;
            saveOrder();
        }

        /// <summary>
        /// CarrierLocked decides whether FreightUpdateHead overwrites the carrier from the debtor
        /// record.
        /// </summary>
        public void SetCarrierLocked(bool locked)
        {
            testOpen();
            Order.CarrierLocked = locked;
            Order.Trail.Add(new Trail("R2INTERFACE", $"SetCarrierLocked locked:{locked}"));
            saveOrder();
        }

        public void SetDeliveryLocked(bool locked)
        {
            testOpen();
            Order.DeliveryLocked = locked;
            Order.Trail.Add(new Trail("R2INTERFACE", $"SetDeliveryLocked locked:{locked}"));
            saveOrder();
        }

        /// <summary>
        /// Changing the carrier does not update an existing freight line, whose account number
        /// FreightAddFreightLine picks from the carrier.
        /// </summary>
        public void SetCarrier(string carrier)
        {
            testOpen();
            Order.Carrier = carrier;
            Order.Trail.Add(new Trail("R2INTERFACE", $"SetCarrier carrier:{carrier}"));
            saveOrder();
        }

        public void SetDeliveryCode(string deliveryCode)
        {
            testOpen();
            Order.DeliveryCode = deliveryCode;
            Order.Trail.Add(new Trail("R2INTERFACE", $"SetDeliveryCode deliveryCode:{deliveryCode}"));
            saveOrder();
        }

        /// <summary>
        /// Sets the same IsReferenceRequired field as SetIsReferenceRequired, with its own trail
        /// text.
        /// </summary>
        public void SetReferenceRequired(bool required)
        {
            testOpen();
            Order.IsReferenceRequired = required;
            Order.Trail.Add(new Trail("R2INTERFACE", $"SetReferenceRequired required:{required}"));
            saveOrder();
        }

    }
#pragma warning restore 1591
}
