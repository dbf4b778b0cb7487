/*
 * Reads shipment data from two SQL table-valued functions, each called with a shipment id and a
 * shipment type id. Each method sends the same two parameters through
 * EvraNixDatabaseService.GetDataTable with no command timeout. It copies only the first returned
 * row into a plain result object and returns null when no table or no row comes back. The two
 * methods are independent and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using EvraNix.Extenstions;

namespace EvraNix.Service
{
    /// <summary>
    /// Plain field holder for the first row of the shipment details function.
    /// </summary>
    public class EvraNixShipmentDetails
    {
        public string Waybill;
        public string ReturnWaybill;
        public string Name;
        public DateTime? Date;
    }

    /// <summary>
    /// Plain data holder filled from the first row of the shipment errors function.
    /// </summary>
    public class EvraNixShipmentErrors
    {
        public string ErrorMessage;
        public string StackTrace;
        public DateTime? Date;
        /// <summary>
        /// ObjectId and ObjectTypeId are non-nullable ints, so the function's objectId and
        /// objectTypeId columns are expected in every returned row.
        /// </summary>
        public int ObjectId;
        public int ObjectTypeId;
        public string DocumentOrderNumber;
        public string DocumentStorageNumber;
        /// <summary>
        /// The only nullable int among the errors, read with Field&lt;int?&gt; below.
        /// </summary>
        public int? DocumentStorageId;
    }

    
    public static class EvraNixShipmentService
    {
        /// <summary>
        /// Returns waybill, return waybill, name and date for one shipment, or null when the
        /// function returns no rows.
        /// </summary>
        public static EvraNixShipmentDetails GetShipmentDetails(int shipmentId, int shipmentTypeId)
        {
            // Both values go in as SQL parameters, not string concatenation; the function name
            // must match the database exactly.
            const string sql = @"SELECT * FROM [WelbelioWF].[GetShippmentDetails] (
   @shipmentId
  ,@shipmentTypeId)";
        
            List<SqlParameter> sqlParameters = new List<SqlParameter>
            {
                new SqlParameter("@shipmentId", shipmentId)
                , new SqlParameter("@shipmentTypeId", shipmentTypeId)
          };          
            // commandTimeout is passed as null, so this call sets no explicit timeout.
            var dt = EvraNixDatabaseService.GetDataTable(sql, sqlParameters, commandTimeout:null);

            // Checks null first, so an empty table and a missing table both fall through to return
            // null.
            if(dt != null && dt.Rows.Count > 0)
            {
                // Only row zero is read; any further rows the function returns are ignored.
                return  new EvraNixShipmentDetails
                {
                    Name = dt.Rows[0].Field<string>("Name"),
                    Waybill = dt.Rows[0].Field<string>("Waybill"),
                    Date = dt.Rows[0].Field<DateTime?>("Date"),
                    ReturnWaybill = dt.Rows[0].Field<string>("ReturnWaybill"),
                };
            }
            return null;
        }
        
        
        /// <summary>
        /// Returns error text, stack trace, date and linked object and document details for one
        /// shipment, or null when no row comes back.
        /// </summary>
        public static EvraNixShipmentErrors GetShipmentErrors(int shipmentId, int shipmentTypeId)
        {
            const string sql = @"SELECT * FROM [WelbelioWF].[GetShippmentErrors] (
   @shipmentId
  ,@shipmentTypeId)";
        
            List<SqlParameter> sqlParameters = new List<SqlParameter>
            {
                new SqlParameter("@shipmentId", shipmentId)
                , new SqlParameter("@shipmentTypeId", shipmentTypeId)
          };          
            // Uses the same call pattern as GetShipmentDetails, with the same two parameters and
            // no timeout.
            var dt = EvraNixDatabaseService.GetDataTable(sql, sqlParameters, commandTimeout:null);

            if(dt != null && dt.Rows.Count > 0)
            {
                // Column names are matched as written here, including the lower-case objectId and
                // objectTypeId.
                return  new EvraNixShipmentErrors
                {
                    ErrorMessage = dt.Rows[0].Field<string>("ErrorMessage"),
                    StackTrace = dt.Rows[0].Field<string>("StackTrace"),
                    Date = dt.Rows[0].Field<DateTime?>("Date"),
                    ObjectId = dt.Rows[0].Field<int>("objectId"),
                    ObjectTypeId = dt.Rows[0].Field<int>("objectTypeId"),
                    DocumentOrderNumber = dt.Rows[0].Field<string>("DocumentOrderNumber"),
                    DocumentStorageNumber = dt.Rows[0].Field<string>("DocumentStorageNumber"),
                    DocumentStorageId = dt.Rows[0].Field<int?>("DocumentStorageId"),
                };
            }
            return null;
        }
        
    }
}
