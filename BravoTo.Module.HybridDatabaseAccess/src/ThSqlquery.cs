/*
 * Stored query entry: id, name, the query text as a string, stamp bytes, and byte-valued type,
 * access and rights.
 */
using System;

namespace BravoTo.Module.HybridDatabaseAccess.Models
{
    public class ThSqlquery
    {
        public int Sqlid { get; set; }
        public string QueryName { get; set; }
        public string Sqlstring { get; set; }
        public byte[] SsmaTimeStamp { get; set; }
        public byte? Type { get; set; }
        public byte? Access { get; set; }
        public byte? Rights { get; set; }
    }
}
