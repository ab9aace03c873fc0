/*
 * Pulls WooCommerce orders through the v3 REST wrapper one page at a time and stages each page in
 * the accounting database. Each order becomes rows in typed DataTables: the order header, its line
 * items, shipping, fee lines and meta data. Those rows are bulk-copied into the TMP staging
 * tables, and dbo.wFactorTotFactor then turns them into invoices. A SQL batch first works out the
 * date window. There are two modes: orders modified after the start date, or a read-all pass over
 * orders created inside the period window. Progress goes to OperationPercent, IsInsertingFactor
 * marks the staging phase, and the static ConnectionError flag reports whether the last page
 * succeeded or the read failed.
 */
using System;
using System.Windows.Forms;
using AccWebSiteSynch.ds;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Web.Security;
using System.Globalization;
using System.Web;
using WebSiteSynchService;

using System.Net.Http;
using AccWebSiteSynch.ds.dsIOTableAdapters;
using static AccWebSiteSynch.ds.dsIO;
using WooCommerceNET.WooCommerce.v3;
using WooCommerceNET.Base;
using RestSharp;

namespace AccWebSiteSynch
{
    public partial class frmSynchWC : frmSynchBase
    {

        #region ReadFactor
        /// <summary>
        /// خواندن سفاركشهاي وب سايت و ذخيره در جدولهاي موقت در حساب داري 
        /// </summary>
        public override void ReadFactor(bool ReadAll, bool ReadRegedOrder = false)
        {
            // The log line names the read-all mode only when ReadAll is true. With the default
            // ReadAll false, only the plain start message is written.
            SetLog("Start read Orders " + (ReadAll ? " ReadAll " + ReadAll.ToString() : "") + "\r\r", Log.LogKind.Normal);

            // Progress restarts at 0 for each call. It rises per page as the last order id read
            // moves toward MaxOrder and is set to RetOrderPercent (100) once the read is judged
            // complete.
            this.OperationPercent = 0;

            // Value written to OperationPercent whenever a loop decides the read is complete or
            // the id-based estimate cannot be used.
            int RetOrderPercent = 100;
            // Every order request below goes through this one WCObject, built around the form's
            // rest client. Each call is made synchronously by reading .Result on the returned
            // task.
            var wooCommerce = new WooCommerceNET.WooCommerce.v3.WCObject(rest);
            var lstOrders = new List<Order>();
            // Replaced by the max wFactor Id query below. int.TryParse writes 0 to its out value
            // when it fails, so a period with no stored orders leaves this at 0, not 1.
            int xMaxId = 1;
            // Highest order id among the orders to read, found by a one-order probe sorted
            // descending. It is the upper bound for the percentage and the id at which a loop
            // counts as done.
            int MaxOrder = 0;
            // Lowest order id in range. It is the zero point of the percentage, so a page ending
            // at MinOrder + (MaxOrder - MinOrder) / 2 reports 50.
            long MinOrder = 0;
            // Loop condition of the read-all branch. The modified-orders branch sets it but ends
            // on its own xFactorFinished flag.
            bool OperSuccess = false;
            // Page number sent as the REST "page" parameter in the modified-orders loop. It is
            // 1-based and goes up by one after every page, including pages where every order was
            // filtered out.
            int xPageIndex = 1;

                    // This single batch fixes the start of the read. The read-all flag inside it
                    // is 1 only when both ReadAll and ReadRegedOrder are true. The period start
                    // can be raised to a registry start date when the panel setting is 1 and no
                    // start order id is set, and that date is clamped to a fixed floor literal.
                    // When the setting is 0, the registry start order id and start date are reset.
                    // Unless the flag is 1, the result is the later of the period start and the
                    // registration date of the newest wFactor row in the period.
                    DataTable tDate = DataTier.GetTableData(@"declare @xStartDate datetime, @xEndDate datetime, @xStartPeriod char(10), @xEndPeriod char(10), @xReadAll bit, @xLastOrderDate datetime, @RegOrderBeforeStartOrderId bit, @xWebPanelRegRemInStartPeriod bit, @xStDate char(10)
                                                set @xReadAll = " + (ReadAll && ReadRegedOrder ? "1" : "0" ) + (!IsEnApplication ? " select @xStartDate = dbo._ToGregorian(xStartDate), @xEndDate = dbo._ToGregorian(xEndDate), @xStDate = xStartdate, @xStartPeriod = xStartDate, @xEndPeriod = xEndDate from tPeriod"

                                                : " select @xStartDate = xStartDate, @xEndDate = xEndDate, @xStDate = xStartdate from tPeriod") +
                                                 @"
                                                select  @xWebPanelRegRemInStartPeriod = dbo.fGetSystemRecord('xWebPanelRegRemInStartPeriod')
                                                select  @RegOrderBeforeStartOrderId = dbo.fGetSystemRecord('xWebPanelRegOrderBeforeStartOrderId')
                                                
                                               declare @xStartReg datetime
                                                if @xWebPanelRegRemInStartPeriod = 1    
                                                    if isnull(@RegOrderBeforeStartOrderId, 0) = 0 
                                                    " + (!IsEnApplication ? "select @xStartReg = dbo._ToGregorian(case when xValue <'1400/01/01' then '1400/01/01' else xValue end) from _registry where xRegister_Name like 'xWebPanelStartPeriodDate'" : "select @xStartReg = case when xValue <'2022/01/01' then '2022/01/01' else xValue end from _registry where xRegister_Name like 'xWebPanelStartPeriodDate'" )+

                                                 @" 
	                                            if @xStartDate < @xStartReg 
		                                            set @xStartDate  = @xStartReg
	                                            
                                                if @xWebPanelRegRemInStartPeriod = 0
                                                    begin
                                                        update _registry set xValue = 0 where xRegister_Name like 'xWebPanelStartOrderId'
                                                        update _registry set xValue = @xStDate where xRegister_Name like 'xWebPanelStartPeriodDate'
                                                    end

                                                if @xReadAll = 0 
                                                   select @xLastOrderDate = xRegistrationDate from wfactor where id = (select Max(id) from wFactor where xRegistrationDate between @xStartDate and @xEndDate)
                                                
                                                select case when @xReadAll = 1 then @xStartDate else case when @xLastOrderDate>@xStartDate then @xLastOrderDate else @xStartDate end  end xStartDate, @xEndDate xEndDate, @xStartPeriod  xStartPeriod, @xEndPeriod xEndPeriod");

                    // The batch always returns one row, so Rows[0] exists. These casts need the
                    // period dates to be non-null, or they throw before any order is read.
                    DateTime xStartDate = (DateTime)tDate.Rows[0]["xStartDate"];
                    DateTime xEndDate = (DateTime)tDate.Rows[0]["xEndDate"];
                    // xStartPeriod and xEndPeriod are only assigned in the non-English branch of
                    // the batch. They come back as the period's raw yyyy/MM/dd strings there and
                    // as DBNull otherwise, and they are only compared when IsEnApplication is
                    // false.
                    var _xStartPeriod = tDate.Rows[0]["xStartPeriod"];
                    var _xEndPeriod = tDate.Rows[0]["xEndPeriod"];


                    // Highest wFactor Id registered in the period window. It is only logged and
                    // used as the read-all fallback for MinOrder.
                    DataTable xDT = new DataTable();
                    // Dates are passed as parameters here, unlike the concatenated batch above.
                    // The max() aggregate returns one row even when no row matches, holding NULL.
                    using (SqlCommand xCmd = new SqlCommand("select max(Id) Id from wFactor where xRegistrationDate between @xStartDate and @xEndDate", DataTier.Connection))
                    {
                        xCmd.Parameters.AddWithValue("@xStartDate", xStartDate);
                        xCmd.Parameters.AddWithValue("@xEndDate", xEndDate);
                        new SqlDataAdapter(xCmd).Fill(xDT);
                    }
                    try
                    {
                        // A NULL max becomes an empty string, TryParse fails, and xMaxId ends up
                        // 0. Any other error is swallowed and leaves xMaxId at its last value.
                        if (xDT.Rows.Count > 0)
                            int.TryParse(xDT.Rows[0][0].ToString(), out xMaxId);
                    }
                    catch 
                    {
                    }
                    // Page size for both loops. A returned page shorter than this marks the last
                    // page of the modified-orders read.
                    int Top = 100;
                    // ReadAll false reads orders by modification time after xStartDate, paging
                    // until a short page. ReadAll true reads orders created between xStartDate and
                    // xEndDate until an empty page or MaxOrder is reached.
                    if (!ReadAll)
                    {
                        SetLog("Start reading Modified Orders from id = " + xMaxId, Log.LogKind.Normal);
                        try
                        {
                            // Ends the modified-orders loop. It is set only when a normally
                            // fetched page has fewer than Top orders.
                            bool xFactorFinished = false;

                            // Probe that fetches a single order, ascending by id, from all orders
                            // modified after the start. Its id becomes MinOrder, or 0 if nothing
                            // was modified. The "o" format gives an ISO 8601 round-trip timestamp.
                            var param = new Dictionary<string, string>();
                            param.Add("per_page", "1");
                            param.Add("page", "1");
                            param.Add("orderby", "id");
                            param.Add("modified_after", xStartDate.ToString("o"));
                            param.Add("order", "asc");

                            var LstMinOrder = wooCommerce.Order.GetAll(param).Result;
                            if (LstMinOrder.Count > 0)
                            {
                                MinOrder = LstMinOrder.First().id.Value;
                            }
                            else
                                MinOrder = 0;

                            // Same probe sorted descending to get the highest modified order id.
                            // MaxOrder 0 means nothing was modified in the window.
                            param = new Dictionary<string, string>();
                            param.Add("per_page", "1");
                            param.Add("page", "1");
                            param.Add("orderby", "id");
                            param.Add("modified_after", xStartDate.ToString("o"));
                            param.Add("order", "desc");

                            var LstMaxOrder = wooCommerce.Order.GetAll(param).Result;
                            if (LstMaxOrder.Count > 0)
                            {
                                MaxOrder = LstMaxOrder.First().id.Value;
                            }
                            else
                                MaxOrder = 0;


                            // Each pass fetches one page, maps it, stages it and runs the invoice
                            // procedure before moving on. A page's orders are therefore converted
                            // before the next page is requested.
                            while (!xFactorFinished)
                            {
                                // Both exits return at once. The final "Reading Order Finished"
                                // log entry is skipped, and progress stays wherever the last page
                                // left it.
                                if (this.IsDisposed)
                                    return;

                                if (CancelToken.IsCancellationRequested)
                                    return;


                                SetLog("Reading Orders " + Top.ToString() + " number PageIndex:" + xPageIndex.ToString(), Log.LogKind.Normal);

                                 // The page request repeats the probe filters with per_page = Top,
                                 // so page n covers the matching orders from (n-1)*Top+1 to n*Top
                                 // in ascending id order.
                                 param = new Dictionary<string, string>();
                                param.Add("per_page", Top.ToString());
                                param.Add("page", xPageIndex.ToString());
                                param.Add("orderby", "id");
                                param.Add("modified_after", xStartDate.ToString("o"));
                                param.Add("order", "asc");

                                List<Order> xListOrder = new List<Order>();
                                try
                                {
                                    xListOrder = wooCommerce.Order.GetAll(param).Result;

                                    // A short page is still mapped and staged. The flag only stops
                                    // the loop after this pass completes.
                                    if (xListOrder.Count < Top)
                                        xFactorFinished = true;
                                }
                                catch
                                {
                                    // A failed page is retried as single-order pages. With
                                    // per_page 1, page n is the n-th matching order. For example,
                                    // page 3 with Top 100 asks for single pages 201 to 300. The
                                    // orders read take the page's place and are staged below.
                                    for (int i = 1; i <= Top; i++)
                                    {
                                        param = new Dictionary<string, string>();
                                        param.Add("per_page", "1");

                                        param.Add("page", ((xPageIndex - 1) * Top + i).ToString());
                                        param.Add("orderby", "id");
                                        param.Add("order", "asc");
                                        param.Add("modified_after", xStartDate.ToString("o"));
                                        try
                                        {
                                            xListOrder.AddRange(wooCommerce.Order.GetAll(param).Result);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }





                                lstOrders.AddRange(xListOrder);



                                #region ReadFactorOrders

                                // Fresh typed tables for every page, so each bulk copy carries
                                // only this page's rows. Their row counts decide which staging
                                // tables are rewritten.
                                wFactorDataTable _wFactor = new wFactorDataTable();
                                wFactorDetailsDataTable _wFactorDetail = new wFactorDetailsDataTable();
                                wFactorMetaTMPDataTable _wFactorMeta = new wFactorMetaTMPDataTable();
                                wFactorDetailsMetaTmpDataTable _wFactorDetailMeta = new wFactorDetailsMetaTmpDataTable();
                                wFeeLinesDataTable _wFeeLines = new wFeeLinesDataTable();
                                foreach (var item in xListOrder)
                                {
                                    // PersianCalendar is used only when IsEnApplication is false,
                                    // to give the Pdt string in the Persian calendar.
                                    var PersianCal = new PersianCalendar();
                                    // An order with no date_created is dated with the local
                                    // current time.
                                    DateTime DT = item.date_created.HasValue ? item.date_created.Value : DateTime.Now;
                                    string Pdt = "";
                                    if (!IsEnApplication)
                                    {
                                        try
                                        {
                                            // When the created year, as text, equals Period, Pdt
                                            // keeps DT's own year, month and day. DT is then
                                            // rebuilt by reading those same numbers as a Persian
                                            // calendar date. Otherwise Pdt is DT converted to
                                            // Persian year/month/day. A null date_created makes
                                            // .Value throw here; the empty catch then lets the
                                            // order through with Pdt still empty.
                                            if (item.date_created.Value.Year.ToString() == Period)
                                            {
                                                Pdt = DT.Year.ToString() + "/" + DT.Month.ToString("00") + "/" + DT.Day.ToString("00") + "";
                                                DT = new DateTime(DT.Year, DT.Month, DT.Day, DT.Hour, DT.Minute, DT.Second, PersianCal);

                                            }
                                            else
                                            {
                                                Pdt = PersianCal.GetYear(DT).ToString() + "/" + PersianCal.GetMonth(DT).ToString("00") + "/" + PersianCal.GetDayOfMonth(DT).ToString("00") + "";
                                            }
                                            // DT is checked in its current-culture text form. An
                                            // order whose date fails IsValidSqlDatetime is skipped
                                            // before any row is added.
                                            if (IsValidSqlDatetime(DT.ToString()) == false)
                                            {
                                                continue;
                                            }
                                            // Plain string comparison works here because every
                                            // value is zero-padded yyyy/MM/dd. For example,
                                            // "1402/05/09" sorts after "1402/01/01" and before
                                            // "1402/12/29". Orders dated outside the period
                                            // strings are skipped.
                                            if ((Pdt.CompareTo(_xStartPeriod) < 0 || Pdt.CompareTo(_xEndPeriod) > 0)) continue;
                                        }
                                        catch
                                        {

                                        }
                                    }
                                    else Pdt = DT.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

                                    try
                                    {
                                        // Names are cut to at most 49 characters. The Math.Max
                                        // guard never comes into play, since Length is never
                                        // negative.
                                        string CustomerName = item.billing.first_name + " " + item.billing.last_name;
                                        CustomerName = CustomerName.Substring(0, Math.Max(Math.Min(49, CustomerName.Length), 0));
                                        string DeliveryName = item.shipping.first_name + " " + item.shipping.last_name;
                                        DeliveryName = DeliveryName.Substring(0, Math.Max(Math.Min(49, DeliveryName.Length), 0));


                                        // Meta pairs are flattened as key¦value joined by µ and
                                        // capped at 8000 characters. A null meta_data makes Select
                                        // throw, and the outer catch then skips the whole order.
                                        string bfactInf = string.Join("µ", item.meta_data.Select(x => x.key + "¦" + x.value));
                                        if (bfactInf.Length > 8000) bfactInf = bfactInf.Substring(0, 8000);

                                        // Percent-escapes in the city and address lines are
                                        // decoded before the result is cut to 500 characters.
                                        string custAddress = Uri.UnescapeDataString(item.billing.city + " " + item.billing.address_1 + " " + item.billing.address_2);

                                        // The header row's money fields are multiplied by 10 when
                                        // ConvertRialToTomansOnWeb is set. Outside the English
                                        // application they are also rounded to whole units with
                                        // Math.Round, which rounds halves to even. For example, a
                                        // total of 12345.5 becomes 12346, then 123460 with the
                                        // flag. Any null among the .Value reads throws and drops
                                        // the order.
                                        _wFactor.AddwFactorRow(item.id.Value, -1, Pdt, DT, item.customer_id.Value, CustomerName,
                                            item.billing.phone, custAddress.Substring(0, Math.Min(500, custAddress.Length)), item.status,
                                            (ConvertRialToTomansOnWeb ? 10 : 1) * (IsEnApplication ? item.total.Value : (decimal)(long)Math.Round(item.total.Value)), item.payment_method_title,
                                            (ConvertRialToTomansOnWeb ? 10 : 1) * (IsEnApplication ? item.total_tax.Value : (decimal)(long)Math.Round(item.total_tax.Value)),
                                            item.transaction_id,
                                            item.shipping_lines.Count > 0 ? item.shipping_lines.First().method_title : "", item.payment_method, null,
                                             Uri.UnescapeDataString(item.customer_note), false, item.billing.postcode, item.billing.city,
                                         item.billing.state, Uri.UnescapeDataString(item.shipping.city + " " + item.shipping.address_1 + " " +
                                         item.shipping.address_2),
                                         DeliveryName, item.shipping.company, item.shipping.postcode, item.shipping.city, item.shipping.state,
                                         item.billing.company, false, bfactInf);



                                        if (item.meta_data != null)
                                            foreach (var mtd in item.meta_data.Where(x => x != null))
                                            {
                                                try
                                                {
                                                    // In this branch the key is cut to 500 characters
                                                    // and the value text to 1000. A meta entry that
                                                    // still fails is dropped on its own, without losing
                                                    // the order.
                                                    _wFactorMeta.AddwFactorMetaTMPRow(item.id.Value, mtd.key.Substring(0, Math.Min(mtd.key.Length, 500)), mtd.value.ToString().Substring(0, Math.Min(mtd.value.ToString().Length, 1000)));
                                                }
                                                catch { }
                                            }


                                   }
                                    catch
                                    {
                                        // Skipping here also skips fee, line and shipping rows, so
                                        // no detail rows are staged for an order whose header
                                        // failed.
                                        continue;
                                    }

                                    decimal discount = 0;
                                    // Each fee with a total becomes a wFeeLines row tied to the
                                    // order id. The total is cast to long first, so fractions are
                                    // truncated before the factor of 10 is applied.
                                    foreach (var fee in item.fee_lines.Where(x => x.total.HasValue))
                                    {
                                        _wFeeLines.AddwFeeLinesRow(fee.id.Value, fee.name, ((ConvertRialToTomansOnWeb ? 10 : 1) * (long)fee.total.Value), item.id.Value);
                                    }
                                    // Fee lines whose name equals the fixed discount literal are
                                    // summed and made positive. For example, fees of -5000 and
                                    // -2000 give a discount of 7000. The whole sum goes on the
                                    // first line item only.
                                    discount = Math.Abs(item.fee_lines.Where(x => x.name == "تخفیف" && x.total.HasValue).Sum(x => ((ConvertRialToTomansOnWeb ? 10 : 1) * x.total.Value)));
                                    // Counter that singles out the first line item to carry the
                                    // discount. It counts every line item, including ones whose
                                    // row fails to add.
                                    int xItemNumber = 0;

                                    foreach (var lineItem in item.line_items)
                                    {
                                        xItemNumber += 1;


                                        try
                                        {
                                            // The product reference is the variation id when it is
                                            // above zero, else the product id. Price and line tax
                                            // are scaled and rounded like the header totals. The
                                            // -1 and empty arguments fill the remaining columns
                                            // with fixed values.
                                            _wFactorDetail.AddwFactorDetailsRow(lineItem.id.Value, item.id.Value, lineItem.variation_id > 0 ? lineItem.variation_id.Value : lineItem.product_id.Value, lineItem.name,

                                            (ConvertRialToTomansOnWeb ? 10 : 1) * (IsEnApplication ? lineItem.price.Value : (decimal)(long)Math.Round(lineItem.price.Value)),

                                            lineItem.quantity.Value, "item", -1, -1, -1, "", -1, (ConvertRialToTomansOnWeb ? 10 : 1) * (IsEnApplication ? lineItem.total_tax.Value : (decimal)(long)Math.Round(lineItem.total_tax.Value)),
                                            xItemNumber == 1 ? discount : 0);


                                            if (lineItem.meta_data != null)
                                                foreach (var mtd in lineItem.meta_data.Where(x => x != null))
                                                {
                                                    try
                                                    {
                                                        // Line meta rows are keyed by line item id and meta
                                                        // id. Unlike the order meta above, key and value are
                                                        // not truncated, and an entry that fails to add is
                                                        // dropped.
                                                        _wFactorDetailMeta.AddwFactorDetailsMetaTmpRow(lineItem.id.Value, mtd.id.Value, mtd.key, mtd.value.ToString());
                                                    }
                                                    catch
                                                    {
                                                    }
                                                }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    try
                                    {
                                        // Shipping becomes an extra detail row with the negated
                                        // order id as its id, so order 812 gets row -812. It uses
                                        // the fixed shipping label, quantity 1, type "fee", and
                                        // zero tax and discount.
                                        if (item.shipping_total.HasValue)
                                        {
                                            _wFactorDetail.AddwFactorDetailsRow(-item.id.Value, item.id.Value, -1, "كرايه حمل",
                                            (ConvertRialToTomansOnWeb ? 10 : 1) * (IsEnApplication ? item.shipping_total.Value : (decimal)(long)Math.Round(item.shipping_total.Value)), 1, "fee", -1, -1, -1, "", -1, 0, 0);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }

                                #endregion





                                // If no order on this page survived the filters, nothing is
                                // staged and the next page is read.
                                if (_wFactor.Count == 0)
                                {
                                    xPageIndex += 1;
                                    SetLog("Continue Orders PageIndex:" + xPageIndex.ToString(), Log.LogKind.Normal);
                                    continue;
                                }


                                // The logged count is the fetched page size, which can be larger
                                // than the number of orders that passed the filters.
                                SetLog("Inserting Orders " + xListOrder.Count + " number PageIndex:" + xPageIndex.ToString(), Log.LogKind.Normal);

                                // The flag is true from the first staging delete until the invoice
                                // procedure has returned. An exception in between leaves it true
                                // until the reset after the branch.
                                IsInsertingFactor = true;
                                // Each staging table is emptied right before its copy, so the
                                // procedure sees only this page's rows.
                                DataTier.GetTableData("delete from wFactorTMP");
                                // FireTriggers makes the staging tables' insert triggers run
                                // during the copy. With no column mappings, SqlBulkCopy matches
                                // columns by position, so each DataTable's column order must line
                                // up with its staging table. One instance is reused for every
                                // destination by changing DestinationTableName.
                                SqlBulkCopy _sqlBulkCopy = new SqlBulkCopy(DataTier.Connection, SqlBulkCopyOptions.FireTriggers, null);
                                _sqlBulkCopy.DestinationTableName = "dbo.wFactorTMP";
                                _sqlBulkCopy.WriteToServer(_wFactor);
                                _wFactor.Clear();


                                // Header and detail staging are always rewritten together, even
                                // when the page has no detail rows.
                                DataTier.GetTableData("delete from wFactorDetailsTMP");
                                _sqlBulkCopy.DestinationTableName = "dbo.wFactorDetailsTMP";
                                _sqlBulkCopy.WriteToServer(_wFactorDetail);
                                _wFactorDetail.Clear();





                                // The meta, detail-meta and fee staging tables are deleted and
                                // copied only when this page has rows for them. When it has none,
                                // those tables are left as they are.
                                if (_wFactorMeta.Count > 0)
                                {
                                    DataTier.GetTableData("delete from wfactorMetaTmp");
                                    _sqlBulkCopy.DestinationTableName = "dbo.wFactorMetaTmp";
                                    _sqlBulkCopy.WriteToServer(_wFactorMeta);
                                    _wFactorMeta.Clear();

                                }


                                if (_wFactorDetailMeta.Count > 0)
                                {
                                    DataTier.GetTableData("delete from wfactorDetailsMetaTmp");
                                    _sqlBulkCopy.DestinationTableName = "dbo.wFactorDetailsMetaTmp";
                                    _sqlBulkCopy.WriteToServer(_wFactorDetailMeta);
                                    _wFactorDetailMeta.Clear();

                                }

                                if (_wFeeLines.Count > 0)
                                {
                                    DataTier.GetTableData("delete from wFeeLinesTmp");
                                    _sqlBulkCopy.DestinationTableName = "dbo.wFeeLinesTmp";
                                    _sqlBulkCopy.WriteToServer(_wFeeLines);
                                    _wFeeLines.Clear();

                                }
                                // Close ends the bulk copy instance. DataTier.Connection itself is
                                // not closed here.
                                _sqlBulkCopy.Close();


                                SetLog("Convert Orders To Factor:" + xListOrder.Count + " number PageIndex:" + xPageIndex.ToString(), Log.LogKind.Normal);

                                // The procedure turns the staged rows into invoices, called
                                // with @id = -2 and a longer command limit. A failure ends the
                                // read, and this page's orders stay in the staging tables.
                                DataTier.GetTableData("exec dbo.wFactorTotFactor @id = -2", DataTier.Connection, 1000);
                                SetLog("Finished Processing Orders:" + xListOrder.Count + " number PageIndex:" + xPageIndex.ToString(), Log.LogKind.Normal);
                                
                                // Reset once the procedure has returned, so the flag only marks
                                // staging and conversion.
                                IsInsertingFactor = false;
                                if (xListOrder.Count == 0)
                                {
                                    xFactorFinished = true;
                                    OperSuccess = true;
                                    this.OperationPercent = RetOrderPercent;
                                }
                                else
                                {
                                    // Progress is the share of the id range covered so far. For
                                    // example, MinOrder 500, MaxOrder 900 and a last id of 700
                                    // give 200 * 100 / 400 = 50. If the last id is not above
                                    // MinOrder, 100 is shown.
                                    if (xListOrder.Last().id.Value > MinOrder)
                                        this.OperationPercent = (int)((int)(xListOrder.Last().id.Value - MinOrder) * 100 / (MaxOrder - MinOrder));
                                    else
                                        this.OperationPercent = RetOrderPercent;
                                }
                                // Reaching MaxOrder marks success and 100%. It does not stop this
                                // loop, which only ends on a short page.
                                if (xListOrder.Any())
                                    if (xListOrder.Last().id.Value >= MaxOrder)
                                    {
                                        OperSuccess = true;
                                        this.OperationPercent = RetOrderPercent;
                                    }

                                // Cleared after every page that completes, so a later failed call
                                // overwrites it only through the catch below.
                                frmSynchWC.ConnectionError = false;
                                // Also advanced after the one-by-one retry path. That path never
                                // sets xFactorFinished itself.
                                xPageIndex += 1;
                            }
                        }
                        catch (Exception er)
                        {
                            // An exception from the probes, staging, bulk copy or procedure ends
                            // the modified-orders read. It marks the static connection flag and
                            // passes the error to Error.Handle, and no further pages are read.
                            frmSynchWC.ConnectionError = true;
                            Error.Handle("", er);
                        }



                    }
                    else
                    {
                        // Read-all mode bounds orders by creation time with "after"/"before" over
                        // the whole window, not by modification time.
                        SetLog("Start reading Orders after " + xStartDate.ToString(), Log.LogKind.Normal);

                        try
                        {
                            #region Variables

                            // Unlike the modified-orders loop, these tables are created once for
                            // the whole read. Each one is cleared after its bulk copy, so every
                            // page still starts empty.
                            wFactorDataTable _wFactor = new wFactorDataTable();
                            wFactorDetailsDataTable _wFactorDetail = new wFactorDetailsDataTable();
                            wFactorMetaTMPDataTable _wFactorMeta = new wFactorMetaTMPDataTable();
                            wFactorDetailsMetaTmpDataTable _wFactorDetailMeta = new wFactorDetailsMetaTmpDataTable();
                            wFeeLinesDataTable _wFeeLines = new wFeeLinesDataTable();


                            // 1-based page counter for this branch. The same value is sent as the
                            // REST "page" parameter.
                            int PageIndex = 1;

                            #endregion

                            // Descending one-order probe for the highest created order id in the
                            // window, which becomes MaxOrder. MinOrder is not probed here and is
                            // taken from the first page read.
                            var param = new Dictionary<string, string>();
                            param.Add("per_page", "1");
                            param.Add("page", PageIndex.ToString());
                            param.Add("orderby", "id");
                            param.Add("after", xStartDate.ToString("o"));
                            param.Add("before", xEndDate.ToString("o"));
                            param.Add("order", "desc");

                            var LstMaxOrder = wooCommerce.Order.GetAll(param).Result;

                            if (LstMaxOrder.Count > 0)
                            {
                                MaxOrder = LstMaxOrder.First().id.Value;
                            }
                            else
                                MaxOrder = 0;
                            // The loop runs until a page comes back empty or the last id on a page
                            // reaches MaxOrder.
                            while (!OperSuccess)
                            {
                                if (this.IsDisposed)
                                    return;

                                if (CancelToken.IsCancellationRequested)
                                    return;





                                SetLog("Reading Orders " + Top.ToString() + " number PageIndex:" + PageIndex.ToString(), Log.LogKind.Normal);

                                param = new Dictionary<string, string>();
                                param.Add("per_page", Top.ToString());
                                param.Add("page", PageIndex.ToString());
                                param.Add("orderby", "id");
                                param.Add("order", "asc");
                                param.Add("after", xStartDate.ToString("o"));
                                param.Add("before", xEndDate.ToString("o"));


                                List<Order> xListOrder = new List<Order>();



                                try
                                {
                                    xListOrder = wooCommerce.Order.GetAll(param).Result;

                                }
                                catch
                                {

                                    // Same one-by-one retry as above. A page that yields no order
                                    // is passed over.
                                    for (int i = 1; i <= Top; i++)
                                    {
                                        // Only disposal is checked inside the retry, so a cancel
                                        // request is noticed at the top of the next page.
                                        if (this.IsDisposed)
                                            return;

                                        param = new Dictionary<string, string>();
                                        param.Add("per_page", "1");

                                        param.Add("page", ((PageIndex - 1) * Top + i).ToString());
                                        param.Add("orderby", "id");
                                        param.Add("order", "asc");
                                        param.Add("after", xStartDate.ToString("o"));
                                        param.Add("before", xEndDate.ToString("o"));
                                        try
                                        {
                                            xListOrder.AddRange(wooCommerce.Order.GetAll(param).Result);
                                        }
                                        catch
                                        {
                                        }

                                    }
                                    // The page is passed over only on this retry path. An empty
                                    // page fetched normally goes on to staging and then ends the
                                    // loop.
                                    if (xListOrder.Count == 0)
                                    {
                                        PageIndex += 1;
                                        continue;
                                    }
                                }


                                lstOrders.AddRange(xListOrder);

                                // MinOrder is fixed once, from the first order of the first
                                // non-empty page. If the first page is empty, it falls back to
                                // xMaxId from the wFactor query.
                                if (xListOrder.Count > 0 && MinOrder == 0)
                                {
                                    MinOrder = xListOrder.First().id.Value;
                                }
                                else if (xListOrder.Count == 0 && MinOrder == 0)
                                    MinOrder = xMaxId;







                                #region ReadFactorOrders
                                foreach (var item in xListOrder)
                                {
                                    try
                                    {



                                        var PersianCal = new PersianCalendar();

                                        // The date falls back from date_created to date_modified
                                        // to the current time. Formatting and parsing it through
                                        // en-US drops sub-second precision. This branch applies
                                        // neither the IsValidSqlDatetime check nor the
                                        // period-string range.
                                        DateTime DT = DateTime.Parse((item.date_created.HasValue ? item.date_created.Value : (item.date_modified.HasValue ? item.date_modified.Value : DateTime.Now)).ToString(new System.Globalization.CultureInfo("en-US").DateTimeFormat), new System.Globalization.CultureInfo("en-US").DateTimeFormat);
                                        string Pdt = "";
                                        if (!IsEnApplication)
                                        {
                                            try
                                            {
                                                // Same Period comparison as the modified-orders
                                                // mapping. A null date_created throws here, and the
                                                // empty catch keeps the order with Pdt left empty.
                                                if (item.date_created.Value.Year.ToString() == Period)
                                                {
                                                    Pdt = DT.Year.ToString() + "/" + DT.Month.ToString("00") + "/" + DT.Day.ToString("00") + "";
                                                    DT = new DateTime(DT.Year, DT.Month, DT.Day, DT.Hour, DT.Minute, DT.Second, PersianCal);

                                                }
                                                else
                                                {
                                                    Pdt = PersianCal.GetYear(DT).ToString() + "/" + PersianCal.GetMonth(DT).ToString("00") + "/" + PersianCal.GetDayOfMonth(DT).ToString("00") + "";
                                                }
                                            }
                                            catch
                                            {

                                            }
                                        }
                                        else Pdt = DT.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                                        // From here the mapping sits inside the per-order try, so
                                        // a null billing or shipping object drops the order before
                                        // its header row is added.
                                        string CustomerName = item.billing.first_name + " " + item.billing.last_name;
                                        CustomerName = CustomerName.Substring(0, Math.Max(Math.Min(49, CustomerName.Length), 0));
                                        string DeliveryName = item.shipping.first_name + " " + item.shipping.last_name;
                                        DeliveryName = DeliveryName.Substring(0, Math.Max(Math.Min(49, DeliveryName.Length), 0));

                                        // Same µ and ¦ flattening with the 8000-character cap as
                                        // in the modified-orders mapping.
                                        string bfactInf = string.Join("µ", item.meta_data.Select(x => x.key + "¦" + x.value));
                                        if (bfactInf.Length > 8000) bfactInf = bfactInf.Substring(0, 8000);


                                        string custAddress = Uri.UnescapeDataString(item.billing.city + " " + item.billing.address_1 + " " + item.billing.address_2);
                                        // Same column layout and amount scaling as the header row
                                        // in the modified-orders mapping, including the factor of
                                        // 10 and the rounding outside the English application.
                                        _wFactor.AddwFactorRow(item.id.Value, -1, Pdt, DT, item.customer_id.Value, CustomerName,
                                            item.billing.phone, custAddress.Substring(0, Math.Min(500, custAddress.Length)), item.status,
                                            (ConvertRialToTomansOnWeb ? 10 : 1) * (IsEnApplication ? item.total.Value : (decimal)(long)Math.Round(item.total.Value)), item.payment_method_title,
                                            (ConvertRialToTomansOnWeb ? 10 : 1) *
                                              (IsEnApplication ? item.total_tax.Value : (decimal)(long)Math.Round(item.total_tax.Value)),
                                              item.transaction_id,
                                            item.shipping_lines.Count > 0 ? item.shipping_lines.First().method_title : "", item.payment_method, null,
                                             Uri.UnescapeDataString(item.customer_note), false, item.billing.postcode, item.billing.city,
                                         item.billing.state, Uri.UnescapeDataString(item.shipping.city + " " + item.shipping.address_1 + " " +
                                          item.shipping.address_2),
                                         DeliveryName, item.shipping.company, item.shipping.postcode, item.shipping.city, item.shipping.state,
                                         item.billing.company, false, bfactInf);



                                        if (item.meta_data != null)
                                            foreach (var mtd in item.meta_data.Where(x => x != null))
                                            {
                                                try
                                                {
                                                    // In this branch meta keys and values are stored at
                                                    // full length, with no 500 and 1000 character cuts.
                                                    // Each entry that fails is dropped on its own.
                                                    _wFactorMeta.AddwFactorMetaTMPRow(item.id.Value, mtd.key, mtd.value.ToString());
                                                }
                                                catch
                                                {
                                                }
                                            }

                                    }
                                    catch
                                    {
                                        // Skips the rest of this order, so a failed header leaves
                                        // no fee, line or shipping rows behind.
                                        continue;
                                    }


                                    // Fee totals are truncated to long before scaling, the same as
                                    // in the modified-orders mapping.
                                    foreach (var fee in item.fee_lines.Where(x => x.total.HasValue))
                                    {
                                        _wFeeLines.AddwFeeLinesRow(fee.id.Value, fee.name, ((ConvertRialToTomansOnWeb ? 10 : 1) * (long)fee.total.Value), item.id.Value);
                                    }
                                    decimal discount = 0;
                                    // Discount is the absolute sum of the fee lines whose name
                                    // matches the fixed literal. It is recorded on the first line
                                    // item and as 0 on the others.
                                    discount = Math.Abs(item.fee_lines.Where(x => x.name == "تخفیف" && x.total.HasValue).Sum(x => ((ConvertRialToTomansOnWeb ? 10 : 1) * x.total.Value)));
                                    int xItemNumber = 0;

                                    foreach (var lineItem in item.line_items)
                                    {
                                        xItemNumber += 1;


                                        try
                                        {
                                            // Same detail row layout as the modified-orders
                                            // mapping: the variation id when positive, else the
                                            // product id, with rounded and scaled price and tax.
                                            _wFactorDetail.AddwFactorDetailsRow(lineItem.id.Value, item.id.Value, lineItem.variation_id >0 ? lineItem.variation_id.Value : lineItem.product_id.Value, lineItem.name,

                                            (ConvertRialToTomansOnWeb ? 10 : 1) * (IsEnApplication ? lineItem.price.Value : (decimal)(long)Math.Round(lineItem.price.Value)),

                                            lineItem.quantity.Value, "item", -1, -1, -1, "", -1, (ConvertRialToTomansOnWeb ? 10 : 1) * (IsEnApplication ? lineItem.total_tax.Value : (decimal)(long)Math.Round(lineItem.total_tax.Value)),
                                            xItemNumber == 1 ? discount : 0);

                                            if (lineItem.meta_data != null)
                                                foreach (var mtd in lineItem.meta_data.Where(x => x != null))
                                                {
                                                    try
                                                    {
                                                        _wFactorDetailMeta.AddwFactorDetailsMetaTmpRow(lineItem.id.Value, mtd.id.Value
                                                            , mtd.key, mtd.value.ToString());
                                                    }
                                                    catch
                                                    {
                                                    }
                                                }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    try
                                    {
                                        if (item.shipping_total.HasValue)
                                        {
                                            // Shipping row keyed by the negated order id, so it
                                            // sits apart from the real line item rows of the same
                                            // order.
                                            _wFactorDetail.AddwFactorDetailsRow(-item.id.Value, item.id.Value, -1, "كرايه حمل",
                                                (ConvertRialToTomansOnWeb ? 10 : 1) * (IsEnApplication ? item.shipping_total.Value : (decimal)(long)Math.Round(item.shipping_total.Value)), 1, "fee", -1, -1, -1, "", -1, 0, 0);
                                        }
                                    }
                                    catch
                                    {
                                    }

                                }
                                #endregion

                                // This branch has no empty-page skip. A page whose orders were all
                                // dropped still clears the header and detail staging tables and
                                // runs the procedure.
                                SetLog("Inserting Orders " + xListOrder.Count + " number PageIndex:" + PageIndex.ToString(), Log.LogKind.Normal);

                                IsInsertingFactor = true;
                                // The delete-then-copy order matches the modified-orders loop, so
                                // the procedure only sees the current page's header and detail
                                // rows.
                                DataTier.GetTableData("delete from wFactorTMP");
                                SqlBulkCopy _sqlBulkCopy = new SqlBulkCopy(DataTier.Connection, SqlBulkCopyOptions.FireTriggers, null);
                                _sqlBulkCopy.DestinationTableName = "dbo.wFactorTMP";
                                _sqlBulkCopy.WriteToServer(_wFactor);
                                _wFactor.Clear();


                                DataTier.GetTableData("delete from wFactorDetailsTMP");
                                _sqlBulkCopy.DestinationTableName = "dbo.wFactorDetailsTMP";
                                _sqlBulkCopy.WriteToServer(_wFactorDetail);
                                _wFactorDetail.Clear();





                                // Meta, detail-meta and fee staging tables are rewritten only when
                                // this page produced rows for them.
                                if (_wFactorMeta.Count > 0)
                                {
                                    DataTier.GetTableData("delete from wfactorMetaTmp");
                                    _sqlBulkCopy.DestinationTableName = "dbo.wFactorMetaTmp";
                                    _sqlBulkCopy.WriteToServer(_wFactorMeta);
                                    _wFactorMeta.Clear();

                                }


                                if (_wFactorDetailMeta.Count > 0)
                                {
                                    DataTier.GetTableData("delete from wfactorDetailsMetaTmp");
                                    _sqlBulkCopy.DestinationTableName = "dbo.wFactorDetailsMetaTmp";
                                    _sqlBulkCopy.WriteToServer(_wFactorDetailMeta);
                                    _wFactorDetailMeta.Clear();

                                }

                                if (_wFeeLines.Count > 0)
                                {
                                    DataTier.GetTableData("delete from wFeeLinesTmp");
                                    _sqlBulkCopy.DestinationTableName = "dbo.wFeeLinesTmp";
                                    _sqlBulkCopy.WriteToServer(_wFeeLines);
                                    _wFeeLines.Clear();
                                }
                                _sqlBulkCopy.Close();




                                SetLog("Convert Orders To Factor:" + xListOrder.Count + " number PageIndex:" + PageIndex.ToString(), Log.LogKind.Normal);

                                // The same conversion call as in the modified-orders loop, so both
                                // modes build invoices through one procedure.
                                DataTier.GetTableData("exec dbo.wFactorTotFactor @id = -2", DataTier.Connection, 1000);
                                SetLog("Finished Processing Orders:" + xListOrder.Count + " number PageIndex:" + PageIndex.ToString(), Log.LogKind.Normal);
                                


                                IsInsertingFactor = false;
                                // An empty page ends the read at 100%, covering both "no more
                                // orders" and a window with no orders at all.
                                if (xListOrder.Count == 0)
                                {
                                    OperSuccess = true;
                                    this.OperationPercent = RetOrderPercent;
                                }
                                else
                                {
                                    // For example, MinOrder 1000, MaxOrder 1400 and a last id of
                                    // 1100 give 100 * 100 / 400 = 25. A last id at or above
                                    // MaxOrder shows 100.
                                    if (xListOrder.Last().id.Value < MaxOrder)
                                        this.OperationPercent = (int)((xListOrder.Last().id.Value - MinOrder) * 100 / (MaxOrder - MinOrder));
                                    else
                                        this.OperationPercent = RetOrderPercent;
                                }
                                // Reaching the probed MaxOrder ends this loop even if later pages
                                // would return orders created after the probe.
                                if (xListOrder.Any())
                                    if (xListOrder.Last().id.Value >= MaxOrder)
                                    {
                                        OperSuccess = true;
                                        this.OperationPercent = RetOrderPercent;
                                    }
                                frmSynchWC.ConnectionError = false;
                                // Advanced only after a page has been staged and converted. The
                                // empty retry path advances it on its own and skips staging.
                                PageIndex += 1;
                            }
                        }
                        catch (Exception er)
                        {
                            // Any failure in read-all mode, including the MaxOrder probe, ends the
                            // read with the static connection flag set. The error goes to
                            // Error.Handle.
                            frmSynchWC.ConnectionError = true;
                            Error.Handle("", er);
                        }
                    }

                    // Written after either branch finishes or fails. The early returns on disposal
                    // or cancellation skip it.
                    SetLog("Reading Order Finished", Log.LogKind.Finished);
                // Resets the staging flag even when an exception left it true partway through a
                // page.
                IsInsertingFactor = false;


        }
        #endregion

    }
}
