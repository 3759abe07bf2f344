/*
 * Reads an .xlsx package into memory and turns each worksheet into a DataTable of strings.
 * Application.OpenWorkbook indexes the zip entries, pairs sheet names from workbook.xml with the
 * targets in workbook.xml.rels, and loads worksheet, shared-string and style parts into a
 * Workbook. Worksheet.GetData then walks the stored row elements and asks GetCellValue to resolve
 * each cell through the parent Workbook's shared strings and per-style date flags. GetData reads
 * those lookups only when it is called, so it should run after OpenWorkbook has returned and every
 * part has been loaded.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace REDOX
{
    /// <summary>
    /// Rows holds the row elements of the parsed sheet, and Dimension holds the sheet's "ref"
    /// range, such as "A1:C10", or an empty string.
    /// </summary>
    public class Worksheet
    {
        public string Name = "";
        public string ID = "";
        public string Dimension = "";
        public XmlNodeList Rows = null;
        public string XML = "";
        public Workbook Parent = null;
        private Dictionary<string, string> columns = new Dictionary<string, string>();
        private DataTable dt = new DataTable();

        /// <summary>
        /// Keeps only the column letters of the cell reference by stripping digits and hyphens, so
        /// "B12" gives "B".
        /// </summary>
        private string GetColumnID(XmlElement cell)
        {
            string colID = "";

            try
            {
                colID = Regex.Replace(cell.GetAttribute("r"), @"[\d-]", string.Empty);
            }
            catch
            {
            }

            return colID;
        }

        /// <summary>
        /// Reads the letters as base-26 with A=1, so "AB" gives 1*26+2 = 28; it assumes uppercase
        /// A-Z.
        /// </summary>
        private int GetExcelColumnNumber(string excelColumnName)
        {
            int excelColumnNumber = 0;

            for (int i = 0; i < excelColumnName.Length; i++)
            {
                excelColumnNumber *= 26;
                excelColumnNumber += (excelColumnName[i] - 65 + 1);
            }

            return excelColumnNumber;
        }

        /// <summary>
        /// Inverse of GetExcelColumnNumber with no zero digit: for 28, (27 % 26)=1 gives "B" and
        /// leaves (28-1)/26=1, then 0 gives "A", so the result is "AB". Zero or a negative number
        /// gives an empty string.
        /// </summary>
        private string GetExcelColumnName(int excelColumnNumber)
        {
            int dividend = excelColumnNumber;
            string excelColumnName = string.Empty;

            while (dividend > 0)
            {
                int modulo = (dividend - 1) % 26;
                excelColumnName = Convert.ToChar(65 + modulo).ToString() + excelColumnName;
                dividend = (dividend - modulo) / 26;
            }

            return excelColumnName;
        }

        /// <summary>
        /// Pre-creates one column per letter in the dimension range so the columns come out in
        /// sheet order; "A1:C10" adds A, B and C.
        /// </summary>
        private void LoadColumns()
        {
            string[] corners = this.Dimension.Split(':');

            // A single-cell or empty dimension adds nothing here, and GetData then creates columns
            // as cells appear.
            if (corners.Length != 2) return;

            string startCorner = Regex.Replace(corners[0], @"[\d-]", string.Empty);
            string endCorner = Regex.Replace(corners[1], @"[\d-]", string.Empty);

            int startIndex = GetExcelColumnNumber(startCorner);
            int endIndex = GetExcelColumnNumber(endCorner);

            for (int i = startIndex; i <= endIndex; i++)
            {
                dt.Columns.Add(GetExcelColumnName(i));
            }
        }

        public DataTable GetData()
        {
            return GetData(false);
        }

        public DataTable GetData(bool FirstRowContainsColumnNames)
        {
            // Each call starts a fresh table, so repeated calls rebuild the data from Rows rather
            // than appending to it.
            dt = new DataTable();
            dt.Clear();
            LoadColumns();

            foreach (XmlElement row in Rows)
            {
                DataRow dtRow = dt.NewRow();
                XmlNodeList cells = row.GetElementsByTagName("c");
                int colNumber = 0;

                foreach (XmlElement cell in cells)
                {
                    // A cell without an "r" reference is placed in the column after the previous
                    // cell, so the first such cell in a row goes to "A".
                    string colID = cell.HasAttribute("r") ? GetColumnID(cell) : GetExcelColumnName(colNumber + 1);
                    colNumber = GetExcelColumnNumber(colID);
                    // A column outside the dimension range is appended after the existing columns.
                    if (!dt.Columns.Contains(colID)) dt.Columns.Add(colID);
                    try
                    {
                        // If the value lookup or assignment throws, the field stays empty and the
                        // row is still added.
                        dtRow[colID] = GetCellValue(cell);
                    }
                    catch { }
                }

                dt.Rows.Add(dtRow);
            }

            // Columns are renamed by position from the first row's values before that row is
            // deleted, so its values are read while the row is still present.
            if (FirstRowContainsColumnNames && dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];

                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    try
                    {
                        // A rename that throws, such as a duplicate header name, keeps the column
                        // letter as its name.
                        dt.Columns[i].ColumnName = dr.ItemArray[i].ToString();
                    }
                    catch { }
                }

                dt.Rows[0].Delete();
            }

            return dt;
        }

        private string GetCellValue(XmlElement cell)
        {
            // A cell without a "v" child gives null here. An inline-string cell keeps its text
            // elsewhere and is handled by the "inlineStr" case.
            string value = cell.GetElementsByTagName("v")[0]?.InnerText;

            string result = value;
            string vType = "n";

            try
            {
                vType = cell.GetAttribute("t");
            }
            catch { }

            // A missing "t" attribute means a number, as in the spreadsheet format.
            if (vType == "") vType = "n";

            string styleIndex = "";

            try
            {
                styleIndex = cell.GetAttribute("s");
            }
            catch { }

            switch (vType)
            {
                case "s":
                    // The "v" text is the zero-based index into the shared strings, whose keys are
                    // "0", "1" and so on. A null or unknown index throws, and GetData catches the
                    // error.
                    result = Parent.SharedStrings[value];
                    break;
                case "b":
                    // Any value other than "0", null included, is reported as "True".
                    result = value == "0" ? "False" : "True";
                    break;
                case "inlineStr":
                    // Uses the cell's whole text content, which concatenates every text run it
                    // contains.
                    result = cell.InnerText;
                    break;
                case "n":
                    {
                        try
                        {
                            // The style index selects a cellXfs entry. If that entry is flagged as
                            // a date, the serial number is converted, so 45000 becomes a DateTime
                            // formatted with the current culture's "g" pattern. A missing style
                            // key or an unparsable value throws and is caught, leaving the raw
                            // text.
                            if (this.Parent.IsDateFormat[styleIndex] == true)
                                result = DateTime.FromOADate(double.Parse(value, System.Globalization.CultureInfo.InvariantCulture)).ToString("g");
                        }
                        catch { }
                        break;
                    }
            }

            return result;
        }
    }

    /// <summary>
    /// Holds one cellXfs entry from the styles part: its position as ID and the number format it
    /// points to.
    /// </summary>
    public class NumberFormatReference
    {
        public string ID = "";
        public string numFmtId = "";
        public bool applyNumberFormat = false;
    }

    /// <summary>
    /// Format dictionaries are keyed by numFmtId. IsDateFormat and NumberFormatReferences are keyed
    /// by cellXfs position, which matches a cell's "s" attribute.
    /// </summary>
    public class Workbook
    {
        public Dictionary<string, Worksheet> Worksheets = new Dictionary<string, Worksheet>();
        public Dictionary<string, string> SharedStrings = new Dictionary<string, string>();
        public Dictionary<string, string> NumberFormats = new Dictionary<string, string>();
        public Dictionary<string, string> DateFormats = new Dictionary<string, string>();
        public Dictionary<string, bool> IsDateFormat = new Dictionary<string, bool>();
        public Dictionary<string, NumberFormatReference> NumberFormatReferences = new Dictionary<string, NumberFormatReference>();

        /// <summary>
        /// Seeds the built-in format IDs so styles that refer to them without declaring a numFmt
        /// can still be classified as date or non-date.
        /// </summary>
        public Workbook()
        {
            AddFormat("0", "General");
            AddFormat("1", "0");
            AddFormat("2", "0.00");
            AddFormat("3", "#,##0");
            AddFormat("4", "#,##0.00");
            AddFormat("9", "0%");
            AddFormat("10", "0.00%");
            AddFormat("11", "0.00E+00");
            AddFormat("12", "# ?/?");
            AddFormat("13", "# ??/??");
            AddFormat("14", "d/m/yyyy", true);
            AddFormat("15", "d-mmm-yy", true);
            AddFormat("16", "d-mmm", true);
            AddFormat("17", "mmm-yy", true);
            AddFormat("18", "h:mm tt", true);
            AddFormat("19", "h:mm:ss tt", true);
            AddFormat("20", "H:mm", true);
            AddFormat("21", "H:mm:ss", true);
            AddFormat("22", "m/d/yyyy H:mm", true);
            AddFormat("37", "#,##0 ;(#,##0)");
            AddFormat("38", "#,##0 ;[Red](#,##0)");
            AddFormat("39", "#,##0.00;(#,##0.00)");
            AddFormat("40", "#,##0.00;[Red](#,##0.00)");
            AddFormat("45", "mm:ss", true);
            AddFormat("46", "[h]:mm:ss", true);
            AddFormat("47", "mmss.0", true);
            AddFormat("48", "##0.0E+0");
            AddFormat("49", "@");
        }

        public void AddFormat(string ID, string Format)
        {
            AddFormat(ID, Format, false);
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated ID within the chosen dictionary.
        /// </summary>
        public void AddFormat(string ID, string Format, bool IsDate)
        {
            if (IsDate) DateFormats.Add(ID, Format);
            else NumberFormats.Add(ID, Format);
        }
    }

    public class Application
    {
        /// <summary>
        /// Maps each entry path inside the archive to its entry. It is reset on every open and read
        /// only during OpenWorkbook, while the archive is still open.
        /// </summary>
        private Dictionary<string, ZipEntry> Files = new Dictionary<string, ZipEntry>();

        public Workbook OpenWorkbook(string FilePath)
        {
            Workbook wb = new Workbook();
            Dictionary<string, string> sheetdefs = new Dictionary<string, string>();

            Files.Clear();

            using ZipFile zf = ZipFile.Read(FilePath);
            foreach (ZipEntry entry in zf)
            {
                Files.Add(entry.FileName, entry);
            }

            XmlDocument xdoc = new XmlDocument();
            // With no resolver, external DTDs or entities referenced by a part are not fetched.
            xdoc.XmlResolver = null;

            // WORKBOOK XML

            xdoc.LoadXml(GetPartXML("xl/workbook.xml"));
            XmlNodeList coll = xdoc.GetElementsByTagName("sheet");

            foreach (XmlElement e in coll)
            {
                // Maps the relationship id to the sheet's display name so the rels loop below can
                // name each worksheet part.
                string sId = e.GetAttribute("r:id");
                string sName = e.GetAttribute("name");
                sheetdefs.Add(sId, sName);
            }

            xdoc = new XmlDocument();
            xdoc.XmlResolver = null;
            xdoc.LoadXml(GetPartXML("xl/_rels/workbook.xml.rels"));
            coll = xdoc.GetElementsByTagName("Relationship");

            foreach (XmlElement e in coll)
            {
                string ID = e.GetAttribute("Id");
                string Type = e.GetAttribute("Type");
                // Keeps only the last segment of the relationship type URI, such as "worksheet"
                // from ".../relationships/worksheet". Types not matched by the switch are read but
                // ignored.
                Type = Type.Substring(Type.LastIndexOf("/") + 1);
                string Target = e.GetAttribute("Target");
                // Resolves the target against "xl/". "worksheets/sheet1.xml" becomes
                // "/xl/worksheets/sheet1.xml", and the leading slash is dropped to match zip entry
                // names. A target that is not in the archive makes the Files lookup throw.
                string xml = GetPartXML(Uri.UnescapeDataString(new Uri(new Uri("file:///xl/"), Target).AbsolutePath).Substring(1));

                switch (Type)
                {
                    case "worksheet":
                        {
                            Worksheet ws = new Worksheet();
                            // Throws if the rels part lists a worksheet id that workbook.xml does
                            // not declare. Sheets are keyed by name, so a repeated name also
                            // throws.
                            ws.Name = sheetdefs[ID];
                            ws.ID = ID;
                            ws.XML = xml;
                            XmlDocument wsxdoc = new XmlDocument();
                            wsxdoc.XmlResolver = null;
                            wsxdoc.LoadXml(xml);

                            // A sheet without a dimension element gets an empty Dimension, and its
                            // columns are built from cell references alone.
                            string wsDimension = ((XmlElement)wsxdoc.GetElementsByTagName("dimension")[0])?.GetAttribute("ref") ?? "";
                            ws.Dimension = wsDimension;
                            ws.Rows = wsxdoc.GetElementsByTagName("row");
                            ws.Parent = wb;

                            wb.Worksheets.Add(ws.Name, ws);
                            break;
                        }

                    case "sharedStrings":
                        {
                            XmlDocument ssxdoc = new XmlDocument();
                            ssxdoc.XmlResolver = null;
                            ssxdoc.LoadXml(xml);

                            // Phonetic runs are removed so they don't leak into InnerText. The
                            // list is copied first because removing nodes while enumerating the
                            // live node list would skip some of them.
                            foreach (XmlNode phonetic in ssxdoc.GetElementsByTagName("rPh").Cast<XmlNode>().ToList())
                                phonetic.ParentNode.RemoveChild(phonetic);

                            XmlNodeList nodeSStrings = ssxdoc.GetElementsByTagName("si");

                            long index = 0;

                            foreach (XmlElement nodeSString in nodeSStrings)
                            {
                                wb.SharedStrings.Add(index.ToString(), nodeSString.InnerText);
                                index++;
                            }

                            break;
                        }

                    case "styles":
                        {
                            XmlDocument sxdoc = new XmlDocument();
                            sxdoc.XmlResolver = null;
                            sxdoc.LoadXml(xml);

                            XmlNodeList numFmtNodes = sxdoc.GetElementsByTagName("numFmt");

                            foreach (XmlElement numFmt in numFmtNodes)
                            {
                                string formatID = numFmt.GetAttribute("numFmtId");
                                string formatCode = numFmt.GetAttribute("formatCode");

                                // Any custom format code containing "m" is treated as a date,
                                // which also covers minutes.
                                if (formatCode.Contains("m"))
                                    wb.DateFormats.Add(formatID, formatCode);
                                else
                                    wb.NumberFormats.Add(formatID, formatCode);
                            }

                            // Throws if the styles part has no cellXfs element.
                            XmlNodeList cellXfNodes = ((XmlElement)sxdoc.GetElementsByTagName("cellXfs")[0]).GetElementsByTagName("xf");

                            long cellXfIndex = 0;

                            foreach (XmlElement cellXf in cellXfNodes)
                            {
                                NumberFormatReference numFmtRef = new NumberFormatReference();

                                numFmtRef.ID = cellXfIndex.ToString();
                                numFmtRef.numFmtId = cellXf.GetAttribute("numFmtId");
                                numFmtRef.applyNumberFormat = cellXf.GetAttribute("applyNumberFormat") == "1";

                                wb.NumberFormatReferences.Add(numFmtRef.ID, numFmtRef);
                                // The date flag depends only on numFmtId, checked against the
                                // built-in and custom date formats gathered above.
                                // applyNumberFormat is recorded but not consulted here.
                                wb.IsDateFormat.Add(numFmtRef.ID, wb.DateFormats.ContainsKey(numFmtRef.numFmtId));
                                cellXfIndex++;
                            }

                            break;
                        }
                }
            }

            return wb;
        }

        private string GetPartXML(string PartPath)
        {
            string xml = "";
            ZipEntry e = Files[PartPath];

            using (MemoryStream ms = new MemoryStream())
            {
                e.Extract(ms);
                // Rewinds after Extract so the reader starts at the beginning. StreamReader falls
                // back to UTF-8 when there is no byte order mark.
                ms.Position = 0;

                StreamReader sr = new StreamReader(ms);
                xml = sr.ReadToEnd();
            }

            return xml;
        }
    }
}
