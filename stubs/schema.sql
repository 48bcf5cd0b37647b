-- Tables of the SQL Server stand-in, holding just the columns that the library's SQL and the two
-- procedures read. Money and weight columns are REAL, so that Dapper's typed reads get a double.
CREATE TABLE IF NOT EXISTS Debtors (Id INTEGER PRIMARY KEY, DebtorNo TEXT);
CREATE TABLE IF NOT EXISTS ShippingAgents (Id INTEGER PRIMARY KEY, Code TEXT, FreightRequired INTEGER);
CREATE TABLE IF NOT EXISTS DebtorInfo (CustomerId INTEGER, DeliveryCode TEXT, DeliveryLocked INTEGER, ShippingAgentId INTEGER, ShippingAgentLocked INTEGER);
CREATE TABLE IF NOT EXISTS Suppliers (Code TEXT, DirectToPrivatePossible INTEGER);
CREATE TABLE IF NOT EXISTS ItemStatisticsGroup (ItemId TEXT, StatisticsGroup INTEGER);
CREATE TABLE IF NOT EXISTS PriceInfo (DebtorNo TEXT, ItemId TEXT, ItemPrice REAL, SalesPrice1 REAL, SalesPrice2 REAL);
CREATE TABLE IF NOT EXISTS FreightInfo (ItemId INTEGER, ItemNo TEXT, StatGroup INTEGER, MultiplyWith REAL, FreightAmount REAL, GrossWeight REAL, NetWeight REAL, AltItemId TEXT);
-- Read by the Navision.FreightPrices stand-in from the connection-navision database.
CREATE TABLE IF NOT EXISTS DebtorCarrierPrices (DebtorNo TEXT, Carrier TEXT, PricePerKg REAL);
