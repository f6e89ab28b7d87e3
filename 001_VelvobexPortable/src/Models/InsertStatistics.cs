using System;

namespace Velvobex.Portable.Models
{
    public class InsertStatistics
    {
        public string TableName { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int Inserts { get; set; }
    }
}
