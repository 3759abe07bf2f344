/*
 * Builds small .xlsx packages in the temp folder with Ionic.Zip and opens them through
 * Application.OpenWorkbook. The tests then check sheet lookup by name, shared strings, and how
 * GetData names columns and converts cells. Book and Sheet assemble the package XML as plain
 * strings, and each call writes its own file. Every package carries the same Styles part, so style
 * indices 1 to 3 on a cell always refer to the same formats.
 */
using Ionic.Zip;
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace REDOX.Tests
{
    public class WorkbookTests
    {
        // Styles 1, 2 and 3: the built-in date format 14, the file's own date format 164 and its own number format 165.
        private const string Styles = "<styleSheet><numFmts><numFmt numFmtId=\"164\" formatCode=\"yyyy-mm-dd\"/><numFmt numFmtId=\"165\" formatCode=\"0.000\"/></numFmts>"
            + "<cellXfs><xf numFmtId=\"0\"/><xf numFmtId=\"14\"/><xf numFmtId=\"164\"/><xf numFmtId=\"165\"/></cellXfs></styleSheet>";

        /// <summary>
        /// Puts a dimension element with the given range before sheetData; an empty Rows string
        /// gives a sheet with no cells.
        /// </summary>
        private static string Sheet(string Dimension, string Rows)
        {
            return "<worksheet><dimension ref=\"" + Dimension + "\"/><sheetData>" + Rows + "</sheetData></worksheet>";
        }

        // Writes a workbook of the given sheets (each a name, then its XML) and shared strings, and returns its path.
        private static string Book(string SharedStrings, params string[] Sheets)
        {
            // The GUID name keeps each call's file apart, so no two calls write the same path.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            string sheets = "";
            // The customXml target lies outside xl/, so the relationships also hold an entry that
            // is neither a sheet nor a part under xl/.
            string rels = "<Relationship Id=\"rS\" Type=\"x/sharedStrings\" Target=\"sharedStrings.xml\"/><Relationship Id=\"rT\" Type=\"x/styles\" Target=\"styles.xml\"/><Relationship Id=\"rC\" Type=\"x/customXml\" Target=\"../customXml/item1.xml\"/>";

            using (ZipFile zf = new ZipFile())
            {
                // Sheets alternates name and XML, so i steps by two and indexes the name. The same
                // i is the id suffix and the file number: the second sheet is r2 in sheet2.xml.
                for (int i = 0; i < Sheets.Length; i += 2)
                {
                    sheets += "<sheet name=\"" + Sheets[i] + "\" r:id=\"r" + i + "\"/>";
                    // Only the first sheet's target is absolute (/xl/sheet0.xml); later ones are
                    // relative, so both forms of target are read.
                    rels += "<Relationship Id=\"r" + i + "\" Type=\"x/worksheet\" Target=\"" + (i == 0 ? "/xl/" : "") + "sheet" + i + ".xml\"/>";
                    zf.AddEntry("xl/sheet" + i + ".xml", Sheets[i + 1]);
                }

                // Binding the r prefix puts each sheet's r:id attribute in a namespace.
                zf.AddEntry("xl/workbook.xml", "<workbook xmlns:r=\"r\"><sheets>" + sheets + "</sheets></workbook>");
                zf.AddEntry("xl/_rels/workbook.xml.rels", "<Relationships>" + rels + "</Relationships>");
                zf.AddEntry("xl/sharedStrings.xml", "<sst>" + SharedStrings + "</sst>");
                zf.AddEntry("xl/styles.xml", Styles);
                zf.AddEntry("customXml/item1.xml", "<root/>");
                zf.Save(path);
            }

            return path;
        }

        [Fact]
        public void OpenWorkbookGivesSheetsByNameAndSharedStrings()
        {
            string path = Book("<si><t>Name</t></si><si><t>Ada</t></si>", "First", Sheet("A1:B2", ""), "Second", Sheet("A1:C3", ""));
            Workbook wb = new Application().OpenWorkbook(path);

            Assert.Equal("A1:B2", wb.Worksheets["First"].Dimension);
            Assert.Equal("A1:C3", wb.Worksheets["Second"].Dimension);
            Assert.Equal(new[] { "Name", "Ada" }, wb.SharedStrings.Values);
            // Exclusive read-write access throws while any handle still holds the file open, so
            // this checks that OpenWorkbook released it.
            File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void GetDataReadsEachKindOfCell()
        {
            // German uses a decimal comma, so the expected "2.5" and "1.25" show numbers are kept
            // as written, while dates follow this culture's general format.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // Shared string 0, booleans 1 and 0, a plain number, styles 1 to 3, an inline string,
            // a cell with no r attribute, and J1 styled but without a value.
            string row = "<row><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"b\"><v>1</v></c><c r=\"C1\" t=\"b\"><v>0</v></c><c r=\"D1\"><v>2.5</v></c>"
                + "<c r=\"E1\" s=\"1\"><v>45000</v></c><c r=\"F1\" s=\"2\"><v>45001.5</v></c><c r=\"G1\" s=\"3\"><v>1.25</v></c><c r=\"H1\" t=\"inlineStr\"><is><t>Bob</t></is></c><c><v>7</v></c><c r=\"J1\" s=\"1\"/></row>";
            DataTable dt = new Application().OpenWorkbook(Book("<si><t>Ada</t></si>", "S", Sheet("A1:J1", row))).Worksheets["S"].GetData();

            // Columns are expected to be named by letter, A to J, matching the dimension.
            Assert.Equal("ABCDEFGHIJ", string.Concat(dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            // Only styles 1 and 2 (formats 14 and 164) become dates, so 45001.5 is noon of its
            // day; format 165 leaves 1.25 alone. The cell without r lands in I, and the empty J1
            // gives DBNull.
            Assert.Equal(new object[] { "Ada", "True", "False", "2.5", DateTime.FromOADate(45000).ToString("g"), DateTime.FromOADate(45001.5).ToString("g"), "1.25", "Bob", "7", DBNull.Value }, dt.Rows[0].ItemArray);
        }

        [Fact]
        public void GetDataWithHeaderNamesColumnsFromFirstRow()
        {
            // B2 has no t attribute, so 3 is a number, not a shared-string index.
            string rows = "<row><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c></row><row><c r=\"A2\" t=\"s\"><v>2</v></c><c r=\"B2\"><v>3</v></c></row>";
            DataTable dt = new Application().OpenWorkbook(Book("<si><t>Name</t></si><si><t>Score</t></si><si><t>Ada</t></si>", "S", Sheet("A1:B2", rows))).Worksheets["S"].GetData(true);

            Assert.Equal(new[] { "Name", "Score" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // The header row becomes the column names rather than data, leaving a single row.
            Assert.Equal(new object[] { "Ada", "3" }, Assert.Single(dt.Rows.Cast<DataRow>()).ItemArray);
        }

        [Fact]
        public void SheetOfOneCellDimensionOrNoneGivesColumnsOfItsCells()
        {
            // Empty has a one-cell dimension and no rows, One a one-cell dimension with a cell,
            // and None no dimension element and one cell in column B.
            Workbook wb = new Application().OpenWorkbook(Book("", "Empty", Sheet("A1", ""), "One", Sheet("A1", "<row><c r=\"A1\"><v>5</v></c></row>"), "None", "<worksheet><sheetData><row><c r=\"B1\"><v>6</v></c></row></sheetData></worksheet>"));

            Assert.Empty(wb.Worksheets["Empty"].GetData().Columns);
            Assert.Equal(new object[] { "5" }, wb.Worksheets["One"].GetData().Rows[0].ItemArray);
            // A single value for B1 shows columns follow the cells present rather than starting at
            // A.
            Assert.Equal(new object[] { "6" }, wb.Worksheets["None"].GetData().Rows[0].ItemArray);
        }

        [Fact]
        public void OneApplicationOpensTwoWorkbooks()
        {
            // Reusing one Application checks that sheets and shared strings don't carry over
            // between workbooks.
            Application app = new Application();
            Workbook first = app.OpenWorkbook(Book("<si><t>a</t></si>", "One", Sheet("A1:A1", "")));
            Workbook second = app.OpenWorkbook(Book("<si><t>b</t></si>", "Two", Sheet("A1:A1", "")));

            Assert.Equal(new[] { "One" }, first.Worksheets.Keys);
            Assert.Equal(new[] { "Two" }, second.Worksheets.Keys);
            // Shared strings are keyed by their index written as a string.
            Assert.Equal("b", second.SharedStrings["0"]);
        }

        [Fact]
        public void SharedStringOfSeveralRunsIsOneString()
        {
            string rows = "<row><c r=\"A1\" t=\"s\"><v>0</v></c></row><row><c r=\"A2\" t=\"s\"><v>1</v></c></row>";
            // The first item splits "Name" over two runs, one of them bold; the second adds a
            // phonetic rPh run.
            DataTable dt = new Application().OpenWorkbook(Book("<si><r><t>Na</t></r><r><rPr><b/></rPr><t>me</t></r></si><si><t>Ada</t><rPh sb=\"0\" eb=\"3\"><t>エイダ</t></rPh></si>", "S", Sheet("A1:A2", rows))).Worksheets["S"].GetData();

            // The runs are expected to join into one string, with the rPh text left out.
            Assert.Equal(new object[] { "Name", "Ada" }, dt.Rows.Cast<DataRow>().Select(r => r[0]));
        }
    }
}
