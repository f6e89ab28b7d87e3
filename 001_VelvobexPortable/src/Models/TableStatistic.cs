/*
 * Holds ninety-nine optional dates in numbered slots, Table1 through Table99, beside a short and a
 * full name. The class has no logic, so what each slot means, and which slots are filled, is
 * decided by whatever code populates it.
 */
using System;

namespace Velvobex.Portable.Models
{
	public class TableStatistic
	{
		/// <summary>
		/// Name and FullName are independent strings, and nothing checks that they agree.
		/// </summary>
		public string Name { get; set; }
		public string FullName { get; set; }
		/// <summary>
		/// Each slot is nullable, so an unfilled slot reads as null rather than DateTime.MinValue,
		/// and no ordering between slots is enforced.
		/// </summary>
		public DateTime? Table1 { get; set; }
		public DateTime? Table2 { get; set; }
		public DateTime? Table3 { get; set; }
		public DateTime? Table4 { get; set; }
		public DateTime? Table5 { get; set; }
		public DateTime? Table6 { get; set; }
		public DateTime? Table7 { get; set; }
		public DateTime? Table8 { get; set; }
		public DateTime? Table9 { get; set; }
		public DateTime? Table10 { get; set; }
		public DateTime? Table11 { get; set; }
		public DateTime? Table12 { get; set; }
		public DateTime? Table13 { get; set; }
		public DateTime? Table14 { get; set; }
		public DateTime? Table15 { get; set; }
		public DateTime? Table16 { get; set; }
		public DateTime? Table17 { get; set; }
		public DateTime? Table18 { get; set; }
		public DateTime? Table19 { get; set; }
		public DateTime? Table20 { get; set; }
		public DateTime? Table21 { get; set; }
		public DateTime? Table22 { get; set; }
		public DateTime? Table23 { get; set; }
		public DateTime? Table24 { get; set; }
		public DateTime? Table25 { get; set; }
		public DateTime? Table26 { get; set; }
		public DateTime? Table27 { get; set; }
		public DateTime? Table28 { get; set; }
		public DateTime? Table29 { get; set; }
		public DateTime? Table30 { get; set; }
		public DateTime? Table31 { get; set; }
		public DateTime? Table32 { get; set; }
		public DateTime? Table33 { get; set; }
		public DateTime? Table34 { get; set; }
		public DateTime? Table35 { get; set; }
		public DateTime? Table36 { get; set; }
		public DateTime? Table37 { get; set; }
		public DateTime? Table38 { get; set; }
		public DateTime? Table39 { get; set; }
		public DateTime? Table40 { get; set; }
		public DateTime? Table41 { get; set; }
		public DateTime? Table42 { get; set; }
		public DateTime? Table43 { get; set; }
		public DateTime? Table44 { get; set; }
		public DateTime? Table45 { get; set; }
		public DateTime? Table46 { get; set; }
		public DateTime? Table47 { get; set; }
		public DateTime? Table48 { get; set; }
		public DateTime? Table49 { get; set; }
		public DateTime? Table50 { get; set; }
		public DateTime? Table51 { get; set; }
		public DateTime? Table52 { get; set; }
		public DateTime? Table53 { get; set; }
		public DateTime? Table54 { get; set; }
		public DateTime? Table55 { get; set; }
		public DateTime? Table56 { get; set; }
		public DateTime? Table57 { get; set; }
		public DateTime? Table58 { get; set; }
		public DateTime? Table59 { get; set; }
		public DateTime? Table60 { get; set; }
		public DateTime? Table61 { get; set; }
		public DateTime? Table62 { get; set; }
		public DateTime? Table63 { get; set; }
		public DateTime? Table64 { get; set; }
		public DateTime? Table65 { get; set; }
		public DateTime? Table66 { get; set; }
		public DateTime? Table67 { get; set; }
		public DateTime? Table68 { get; set; }
		public DateTime? Table69 { get; set; }
		public DateTime? Table70 { get; set; }
		public DateTime? Table71 { get; set; }
		public DateTime? Table72 { get; set; }
		public DateTime? Table73 { get; set; }
		public DateTime? Table74 { get; set; }
		public DateTime? Table75 { get; set; }
		public DateTime? Table76 { get; set; }
		public DateTime? Table77 { get; set; }
		public DateTime? Table78 { get; set; }
		public DateTime? Table79 { get; set; }
		public DateTime? Table80 { get; set; }
		public DateTime? Table81 { get; set; }
		public DateTime? Table82 { get; set; }
		public DateTime? Table83 { get; set; }
		public DateTime? Table84 { get; set; }
		public DateTime? Table85 { get; set; }
		public DateTime? Table86 { get; set; }
		public DateTime? Table87 { get; set; }
		public DateTime? Table88 { get; set; }
		public DateTime? Table89 { get; set; }
		public DateTime? Table90 { get; set; }
		public DateTime? Table91 { get; set; }
		public DateTime? Table92 { get; set; }
		public DateTime? Table93 { get; set; }
		public DateTime? Table94 { get; set; }
		public DateTime? Table95 { get; set; }
		public DateTime? Table96 { get; set; }
		public DateTime? Table97 { get; set; }
		public DateTime? Table98 { get; set; }
		public DateTime? Table99 { get; set; }
	}
}
