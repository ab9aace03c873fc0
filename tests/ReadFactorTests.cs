/*
 * Drives frmSynchWC's reads end to end against the database and shop of the StandIns fixture, then
 * checks the rows staged in wFactor and wFactorDetails, the progress and the log. Some tests call
 * ReadFactor directly on the test thread. Others click btnRead on a shown window and pump messages
 * until the button is enabled again. Tests that change the shop or stop the database put it back
 * in a finally block, so the next test sees the usual setup.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using WebSiteSynchService;
using Xunit;

namespace AccWebSiteSynch.Tests
{
    // The reads of frmSynchWC against the stand-ins, with the orders of orders.json: 101 and 102 inside the
    // Persian period 1402, 103 created in 2022 and modified in 2023.
    public class ReadFactorTests : IClassFixture<StandIns>
    {
        readonly StandIns standIns;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with empty wFactor and
        /// wFactorDetails tables, the period 1402 and ConnectionError cleared.
        /// </summary>
        public ReadFactorTests(StandIns standIns)
        {
            this.standIns = standIns;
            DataTier.GetTableData("delete from wFactor");
            DataTier.GetTableData("delete from wFactorDetails");
            DataTier.GetTableData("update tPeriod set xStartDate = '1402/01/01', xEndDate = '1402/12/29'");
            frmSynchBase.ConnectionError = false;
        }

        static int[] FactorIds() =>
            DataTier.GetTableData("select id from wFactor").Rows.Cast<DataRow>().Select(row => (int)row["id"]).OrderBy(id => id).ToArray();

        static DataRow Factor(int id) => DataTier.GetTableData("select * from wFactor").Select("id = " + id).Single();

        static DataRow[] Details(int factorId) => DataTier.GetTableData("select * from wFactorDetails").Select("xFactorId = " + factorId, "id");

        /// <summary>
        /// Removes the lowest id, for example 101 out of 101 and 102. A second read then shows
        /// whether the reader brings back an older order or starts after the newest one kept.
        /// </summary>
        static void DeleteFirstFactor() => DataTier.GetTableData("delete from wFactor where id = (select min(id) from wFactor)");

        static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true)[0];

        static string[] LogLines(Form form) => Find<ListBox>(form, "lstLog").Items.Cast<string>().ToArray();

        /// <summary>
        /// Polls for up to about 30 seconds (3000 × 10 ms). DoEvents runs the queued log and
        /// progress updates and the continuation of btnRead_Click, which re-enables the button when
        /// the read ends.
        /// </summary>
        static void WaitForRead(Form form)
        {
            var btnRead = Find<Button>(form, "btnRead");
            for (int i = 0; i < 3000 && !btnRead.Enabled; i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(btnRead.Enabled);
        }

        // Runs a read on a machine with the given culture.
        static void InCulture(string name, Action read)
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            try
            {
                read();
            }
            finally
            {
                // The culture is restored in finally, so a failing read cannot leave it set for
                // later tests.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        static frmSynchWC ShowWindow()
        {
            // Without this context, the await in btnRead_Click would resume on a pool thread. Show
            // creates the handle, so updates from the worker thread go through BeginInvoke.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new frmSynchWC();
            form.Show();
            return form;
        }

        [Fact]
        public void ReadButton_WithReadAllAndRegisteredOrders_ReadsThePeriodWithProgressAndLog()
        {
            using (var form = ShowWindow())
            {
                Find<CheckBox>(form, "chkReadAll").Checked = true;
                Find<CheckBox>(form, "chkRegedOrder").Checked = true;
                Find<Button>(form, "btnRead").PerformClick();
                WaitForRead(form);

                Assert.Equal(new[] { 101, 102 }, FactorIds());
                Assert.Equal(100, form.OperationPercent);
                Assert.Equal("Reading Order Finished", LogLines(form).Last());
            }
        }

        [Fact]
        public void ReadModifiedOrders_Persian_MapsOrdersInThePeriod_ThenResumesFromNewestRegistered()
        {
            using (var form = new frmSynchWC())
            {
                // This runs on the test thread with no window handle, so logging and progress
                // happen inline and the read has finished when the call returns.
                form.ReadFactor(false);

                Assert.Equal(new[] { 101, 102 }, FactorIds());
                var factor = Factor(101);
                // 1402/01/01 in the Persian calendar is 21 March 2023, the Gregorian registration
                // date checked next.
                Assert.Equal("1402/01/01", factor["xDate"]);
                Assert.Equal(new DateTime(2023, 3, 21, 10, 15, 0), factor["xRegistrationDate"]);
                Assert.Equal("علی رضایی", factor["xCustomerName"]);
                Assert.Equal(12346m, factor["xTotal"]);
                // Shipping is the "fee" line with the negated order id; the تخفیف fees are the first line's discount.
                var details = Details(101);
                Assert.Equal(new[] { -101, 11, 12 }, details.Select(row => (int)row["id"]));
                Assert.Equal(new object[] { "fee", 500m, 1 }, new[] { details[0]["xKind"], details[0]["xPrice"], details[0]["xQuantity"] });
                Assert.Equal(new object[] { 9, 5000m, 700m }, new[] { details[1]["xProductId"], details[1]["xPrice"], details[1]["xDiscount"] });
                Assert.Equal(0m, details[2]["xDiscount"]);
                // Each meta entry of the order is staged once.
                Assert.Equal(1, DataTier.GetTableData("select * from wFactorMetaTmp").Rows.Count);

                DeleteFirstFactor();
                // With 101 deleted and 102 still registered, the reread starts from 102 and does
                // not bring 101 back.
                form.ReadFactor(false);
                Assert.Equal(new[] { 102 }, FactorIds());
            }
        }

        [Fact]
        public void ReadAll_WithoutRegisteredOrders_StartsWhereTheLastImportStopped()
        {
            using (var form = new frmSynchWC())
            {
                form.ReadFactor(true, true);
                DeleteFirstFactor();

                // Reading all without registered orders resumes where the last import stopped, so
                // 101 stays missing. With registered orders it is read again, and under fa-IR the
                // stored registration date is still the Gregorian one.
                form.ReadFactor(true);
                Assert.Equal(new[] { 102 }, FactorIds());

                InCulture("fa-IR", () => form.ReadFactor(true, true));
                Assert.Equal(new[] { 101, 102 }, FactorIds());
                Assert.Equal(new DateTime(2023, 5, 1, 8, 0, 0), Factor(102)["xRegistrationDate"]);
            }
        }

        [Fact]
        public void ReadModifiedOrders_English_KeepsGregorianDatesAndAmounts_ConvertRialToTomansMultipliesByTen()
        {
            // An English application takes the period as Gregorian dates, so 2023 covers all three
            // orders, including 103, which was modified in 2023.
            DataTier.GetTableData("update tPeriod set xStartDate = '2023/01/01', xEndDate = '2023/12/31'");
            using (var form = new frmSynchWC { IsEnApplication = true, ConvertRialToTomansOnWeb = true })
            {
                // de-DE writes dates with dots and decimals with a comma, so the expected values
                // show that neither the date text nor the amounts follow the machine's culture.
                InCulture("de-DE", () => form.ReadFactor(false));

                Assert.Equal(new[] { 101, 102, 103 }, FactorIds());
                var factor = Factor(101);
                Assert.Equal("2023/03/21", factor["xDate"]);
                Assert.Equal(123456m, factor["xTotal"]);
                var details = Details(101);
                Assert.Equal(new object[] { 50004m, 7000m }, new[] { details[1]["xPrice"], details[1]["xDiscount"] });
            }
        }

        [Fact]
        public void Reads_GoOnPastAPageOutsideThePeriod_AndStageAFailedPageOrderByOrder()
        {
            // Orders 1 to 100 are created before the period; the page after them fails on order 102's
            // fractional quantity, which a single-order request then fails alone.
            var orders = JArray.Parse(File.ReadAllText(StandIns.Orders));
            // Copies of order 103, created in 2022 and renumbered 1 to 100, put a hundred orders
            // outside the period ahead of the ones the read must keep.
            var shopOrders = new JArray(Enumerable.Range(1, 100).Select(id => { var order = orders[2].DeepClone(); order["id"] = id; return order; }));
            var broken = orders[1].DeepClone();
            broken["id"] = 102;
            // LineItem.quantity is an int?, so Json.NET cannot read 1.5, and any response that
            // carries this order fails to deserialize.
            broken["line_items"][0]["quantity"] = 1.5;
            orders[1]["id"] = 103;
            shopOrders.Add(orders[0]);
            shopOrders.Add(broken);
            shopOrders.Add(orders[1]);
            string file = Path.GetTempFileName();
            File.WriteAllText(file, shopOrders.ToString());
            standIns.StartShop(StandIns.Settings["WooCommerceKey"], file);
            try
            {
                using (var form = new frmSynchWC())
                {
                    form.ReadFactor(false);
                    // Order 102 is skipped, and the read goes on to 103, the renumbered copy of
                    // the original order 102.
                    Assert.Equal(new[] { 101, 103 }, FactorIds());

                    DataTier.GetTableData("delete from wFactor");
                    form.ReadFactor(true, true);
                    Assert.Equal(new[] { 101, 103 }, FactorIds());
                }
            }
            finally
            {
                standIns.StartShop(StandIns.Settings["WooCommerceKey"]);
                File.Delete(file);
            }
        }

        [Fact]
        public void Cancel_StopsTheRunningRead()
        {
            using (var form = ShowWindow())
            {
                Find<Button>(form, "btnRead").PerformClick();
                Find<Button>(form, "btnCancel").PerformClick();
                WaitForRead(form);

                Assert.Empty(FactorIds());
                Assert.DoesNotContain("Reading Order Finished", LogLines(form));
            }
        }

        [Fact]
        public void ShopRefusingTheConsumerKey_EndsTheReadWithConnectionErrorInTheLog()
        {
            // GetAll turns the refusal's 401 answer into an exception whose message starts with
            // "HTTP 401", and the test expects that text in an Error line of the log.
            standIns.StartShop("ck_other");
            try
            {
                using (var form = new frmSynchWC())
                {
                    form.ReadFactor(false);

                    Assert.True(frmSynchBase.ConnectionError);
                    Assert.Contains(LogLines(form), line => line.StartsWith("Error") && line.Contains("401"));
                    Assert.Empty(FactorIds());
                }
            }
            finally
            {
                standIns.StartShop(StandIns.Settings["WooCommerceKey"]);
            }
        }

        [Fact]
        public void DatabaseDown_ReadButtonEndsWithConnectionErrorInTheLog()
        {
            // With the database down, opening DataTier.Connection fails, and the failure reaches
            // the catch in btnRead_Click, which sets ConnectionError. Later tests still work
            // because the Connection getter reopens the shared connection whenever it is not open.
            standIns.StopDatabase();
            try
            {
                using (var form = ShowWindow())
                {
                    Find<Button>(form, "btnRead").PerformClick();
                    WaitForRead(form);

                    Assert.True(frmSynchBase.ConnectionError);
                    Assert.StartsWith("Error", LogLines(form).Last());
                }
            }
            finally
            {
                standIns.StartDatabase();
            }
        }
    }
}
