/*
 * Records how many deletes a table had between DateFrom and DateTo.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class DeleteStatistics
    {
        public string TableName { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int Deletes { get; set; }
    }
}
