-- Accounting database tables used by AccWebSiteSynch, in T-SQL types. Staging
-- tables keep the dsIO column order (the bulk copy maps by ordinal).
create table tPeriod (xStartDate char(10), xEndDate char(10));
create table _registry (xRegister_Name nvarchar(100), xValue nvarchar(100));
create table wFactorTMP (id int, xPersonId int, xDate nvarchar(10), xRegistrationDate datetime,
 xCustomerId int, xCustomerName nvarchar(50), xPhone nvarchar(50), xAddress nvarchar(500),
 xStatus nvarchar(50), xTotal decimal(18,4), xPaymentMethodTitle nvarchar(200),
 xTotalTax decimal(18,4), xTransactionId nvarchar(200), xShippingMethod nvarchar(200),
 xPaymentMethod nvarchar(200), xDescription nvarchar(500), xCustomerNote nvarchar(2000),
 xIsRegistered bit, xPostCode nvarchar(50), xCity nvarchar(100), xState nvarchar(100),
 xDeliveryAddress nvarchar(1000), xDeliveryName nvarchar(50), xDeliveryCompany nvarchar(200),
 xDeliveryPostCode nvarchar(50), xDeliveryCity nvarchar(100), xDeliveryState nvarchar(100),
 xCompany nvarchar(200), xIsDeleted bit, xFactorInfo nvarchar(max));
create table wFactor (id int, xPersonId int, xDate nvarchar(10), xRegistrationDate datetime,
 xCustomerId int, xCustomerName nvarchar(50), xPhone nvarchar(50), xAddress nvarchar(500),
 xStatus nvarchar(50), xTotal decimal(18,4), xPaymentMethodTitle nvarchar(200),
 xTotalTax decimal(18,4), xTransactionId nvarchar(200), xShippingMethod nvarchar(200),
 xPaymentMethod nvarchar(200), xDescription nvarchar(500), xCustomerNote nvarchar(2000),
 xIsRegistered bit, xPostCode nvarchar(50), xCity nvarchar(100), xState nvarchar(100),
 xDeliveryAddress nvarchar(1000), xDeliveryName nvarchar(50), xDeliveryCompany nvarchar(200),
 xDeliveryPostCode nvarchar(50), xDeliveryCity nvarchar(100), xDeliveryState nvarchar(100),
 xCompany nvarchar(200), xIsDeleted bit, xFactorInfo nvarchar(max));
create table wFactorDetailsTMP (id int, xFactorId int, xProductId int, xName nvarchar(500), xPrice decimal(18,4),
 xQuantity int, xKind nvarchar(10), xGoodsId int, xStoreId int, xUnitId int,
 xDescription nvarchar(500), xAccountId int, xTax decimal(18,4), xDiscount decimal(18,4));
create table wFactorDetails (id int, xFactorId int, xProductId int, xName nvarchar(500), xPrice decimal(18,4),
 xQuantity int, xKind nvarchar(10), xGoodsId int, xStoreId int, xUnitId int,
 xDescription nvarchar(500), xAccountId int, xTax decimal(18,4), xDiscount decimal(18,4));
create table wFactorMetaTmp (xFactorId int, xKey nvarchar(500), xValue nvarchar(max));
create table wFactorDetailsMetaTmp (xFactorDetailId int, xMetaId int, xKey nvarchar(500),
 xValue nvarchar(max));
create table wFeeLinesTmp (id int, xName nvarchar(200), xTotal bigint, xFactorId int);

insert into tPeriod values ('1402/01/01', '1402/12/29');
insert into _registry values ('xWebPanelRegRemInStartPeriod', '1'),
 ('xWebPanelRegOrderBeforeStartOrderId', '0'), ('xWebPanelStartOrderId', '0'),
 ('xWebPanelStartPeriodDate', '1402/01/01');
