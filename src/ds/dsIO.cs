/*
 * Builds each table's columns from the table's own Add...Row method, so the schema and the method
 * that fills it cannot drift apart. The shared base reads that method's parameter list by
 * reflection while the table is being constructed. Each subclass only passes its own name and
 * hands its arguments to Rows.Add in the same order.
 */
using System;
using System.Data;

namespace AccWebSiteSynch.ds
{
    // The typed DataSet of the staging tables, with the tables and rows that frmSynchWC fills.
    public partial class dsIO : DataSet
    {
        // The columns are the parameters of the table's Add...Row method, in their order and
        // types, which is the order of the staging table: the bulk copy maps by ordinal.
        public abstract class dsIODataTable : DataTable
        {
            /// <summary>
            /// GetType() here is the subclass, so for the name wFeeLines the lookup finds
            /// AddwFeeLinesRow and adds the columns id int, xName string, xTotal long and xFactorId
            /// int. The name must match exactly one public method: if none matches, GetMethod gives
            /// null and a NullReferenceException follows, and if the method is overloaded it throws
            /// AmbiguousMatchException.
            /// </summary>
            protected dsIODataTable(string name) : base(name)
            {
                foreach (var parameter in GetType().GetMethod("Add" + name + "Row").GetParameters())
                    Columns.Add(parameter.Name, parameter.ParameterType);
            }

            public int Count => Rows.Count;
        }

        public class wFactorDataTable : dsIODataTable
        {
            public wFactorDataTable() : base("wFactor") { }

            public DataRow AddwFactorRow(int id, int xPersonId, string xDate, DateTime xRegistrationDate, int xCustomerId,
                string xCustomerName, string xPhone, string xAddress, string xStatus, decimal xTotal, string xPaymentMethodTitle,
                decimal xTotalTax, string xTransactionId, string xShippingMethod, string xPaymentMethod, string xDescription,
                string xCustomerNote, bool xIsRegistered, string xPostCode, string xCity, string xState, string xDeliveryAddress,
                string xDeliveryName, string xDeliveryCompany, string xDeliveryPostCode, string xDeliveryCity, string xDeliveryState,
                string xCompany, bool xIsDeleted, string xFactorInfo)
            {
                // Rows.Add places values by position, so each argument lands in the column made
                // from the parameter at the same place in the signature. Reordering only the
                // parameters, or only this argument list, would put values in the wrong columns or
                // make Rows.Add fail to convert them.
                return Rows.Add(id, xPersonId, xDate, xRegistrationDate, xCustomerId, xCustomerName, xPhone, xAddress, xStatus,
                    xTotal, xPaymentMethodTitle, xTotalTax, xTransactionId, xShippingMethod, xPaymentMethod, xDescription,
                    xCustomerNote, xIsRegistered, xPostCode, xCity, xState, xDeliveryAddress, xDeliveryName, xDeliveryCompany,
                    xDeliveryPostCode, xDeliveryCity, xDeliveryState, xCompany, xIsDeleted, xFactorInfo);
            }
        }

        public class wFactorDetailsDataTable : dsIODataTable
        {
            public wFactorDetailsDataTable() : base("wFactorDetails") { }

            public DataRow AddwFactorDetailsRow(int id, int xFactorId, int xProductId, string xName, decimal xPrice, int xQuantity,
                string xKind, int xGoodsId, int xStoreId, int xUnitId, string xDescription, int xAccountId, decimal xTax, decimal xDiscount)
            {
                return Rows.Add(id, xFactorId, xProductId, xName, xPrice, xQuantity, xKind, xGoodsId, xStoreId, xUnitId,
                    xDescription, xAccountId, xTax, xDiscount);
            }
        }

        public class wFactorMetaTMPDataTable : dsIODataTable
        {
            public wFactorMetaTMPDataTable() : base("wFactorMetaTMP") { }

            public DataRow AddwFactorMetaTMPRow(int xFactorId, string xKey, string xValue)
            {
                return Rows.Add(xFactorId, xKey, xValue);
            }
        }

        public class wFactorDetailsMetaTmpDataTable : dsIODataTable
        {
            public wFactorDetailsMetaTmpDataTable() : base("wFactorDetailsMetaTmp") { }

            public DataRow AddwFactorDetailsMetaTmpRow(int xFactorDetailId, int xMetaId, string xKey, string xValue)
            {
                return Rows.Add(xFactorDetailId, xMetaId, xKey, xValue);
            }
        }

        public class wFeeLinesDataTable : dsIODataTable
        {
            public wFeeLinesDataTable() : base("wFeeLines") { }

            /// <summary>
            /// xTotal is a long here, while the other tables hold amounts as decimal, so a fee
            /// total is stored in this table as a whole number.
            /// </summary>
            public DataRow AddwFeeLinesRow(int id, string xName, long xTotal, int xFactorId)
            {
                return Rows.Add(id, xName, xTotal, xFactorId);
            }
        }
    }
}

namespace AccWebSiteSynch.ds.dsIOTableAdapters
{
}
