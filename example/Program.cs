/*
 * Opens the workbook at the first argument and, for each worksheet, prints its name, a
 * tab-separated line of column names and one tab-separated line per data row.
 */
using System;
using System.Data;
using System.Linq;

namespace REDOX.Example
{
    public class Program
    {
        // dotnet run --project example -- BOOK.xlsx [--header]
        public static void Main(string[] Args)
        {
            Workbook wb = new Application().OpenWorkbook(Args[0]);

            foreach (Worksheet ws in wb.Worksheets.Values)
            {
                // Contains checks every argument, so --header works anywhere after the path.
                DataTable dt = ws.GetData(Args.Contains("--header"));

                Console.WriteLine(ws.Name);
                Console.WriteLine(string.Join("\t", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));

                foreach (DataRow row in dt.Rows)
                {
                    Console.WriteLine(string.Join("\t", row.ItemArray));
                }
            }
        }
    }
}
