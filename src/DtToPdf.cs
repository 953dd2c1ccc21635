using System;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections.Generic;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Security.Cryptography;

namespace DataTableToPDF
{
    /// <summary>
    /// Builds one landscape A4 PDF from MainDt as a single table: an optional trial notice, then
    /// logo and title, a bold header row, one row per DataRow and an optional totals row. Failures
    /// are collected as text in outputMsg instead of being thrown.
    /// </summary>
    public class DtToPdf
    {
        #region declarations

        /// <summary>
        /// The licence key. If it is missing or invalid, a trial notice is printed to the PDF
        /// </summary>
        public string LicenseKey { get; set; }

        /// <summary>
        /// The data to be printed to the PDF
        /// </summary>
        public DataTable MainDt { get; set; }

        /// <summary>
        /// The file name for the PDF output
        /// </summary>
        public string OutputFilename { get; set; }

        /// <summary>
        /// The title of the report. If left blank, no title is printed to the PDF
        /// </summary>
        public string ReportTitle { get; set; }

        /// <summary>
        /// The logo full path.
        /// </summary>
        public string LogoImgPath { get; set; }


        /// <summary>
        /// Indicates whether field totals for number columns are to be printed on the PDF
        /// </summary>
        public bool GenerateTotals { get; set; }
        

        /// <summary>
        /// A list of columns(by index) to exclude from totals generation
        /// </summary>
        public List<int> ExcludeTotalColumnList { get; set; }

        /// <summary>
        /// Used only to join the totals row and split it again. The pieces between separators are
        /// decimal totals or empty strings.
        /// </summary>
        private string ExportRowDelimiter;
        /// <summary>
        /// Holds entries of the form "message value=[key];". Export wraps and returns them, and
        /// Initialize treats any text here as failure.
        /// </summary>
        private string outputMsg;

        // List to track which columns contain numbers
        private List<int> numberCol;

        // Filestream definition for the physical PDF file on disk
        private System.IO.FileStream pdfStream;

        // define a new PDF document
        private iTextSharp.text.Document pdfDocument;

        // define PDF writer object to a document
        private iTextSharp.text.pdf.PdfWriter pdfWriter;

        // definte new PDF table object
        private iTextSharp.text.pdf.PdfPTable pdfTable;

        #endregion

        #region constructor

        /// <summary>
        /// OutputFilename and MainDt must be set before Export, because both are dereferenced
        /// during export. A null LicenseKey only adds the trial notice.
        /// </summary>
        public DtToPdf()
        {
            ReportTitle = string.Empty;
            LogoImgPath = string.Empty;

            GenerateTotals = false;
            ExcludeTotalColumnList = new List<int>();

            ExportRowDelimiter = "|";
            outputMsg = string.Empty;

            numberCol = new List<int>();
        }

        #endregion

        #region public methods

        /// <summary>
        /// main exporting method
        /// returns a string with errors. Blank if no errors (success)
        /// </summary>
        public string Export()
        {

            // Any exception from the steps below is caught and reported under "Main Module" rather
            // than propagating. This includes the one from a null OutputFilename.
            try
            {
                // if no PDF file extension was provided in the output name, then add one
                if (!OutputFilename.ToLower().EndsWith(".pdf"))
                    OutputFilename += ".pdf";
                
                // initialize the PDF export process
                if (Initialize())
                {
                    // if no valid licence key was sent, add a trial notice
                    if(!ValidateLicenseKey(LicenseKey))
                        AddTrialmark();


                    // add the logo graphic is set
                    AddLogo();


                    // Initialize has already read MainDt.Columns, so a null table fails there
                    // first. An empty table gets a message cell spanning all columns, which
                    // completes the row. The title is printed only when there are rows.
                    if (MainDt == null || MainDt.Rows.Count == 0)
                    {
                        // if no records are found, print a message
                        AddCellToPDf("No records found", PdfPCell.ALIGN_CENTER, true, false);
                    }

                    else
                    {
                        //add the report title is set
                        if (!string.IsNullOrEmpty(ReportTitle))
                            AddTitle();


                        // add the data column names to the PDF
                        AddColNamesToPDf();

                        // add the data rows to the PDF
                        AddDtRowsToPDf();

                        // add a row to the PDF that prints the totals for number columns
                        if (GenerateTotals)
                            AddDtTotalsToPDf();

                    }


                    // add the PDF table to the PDF document and set it as ready for printing
                    pdfDocument.Add(pdfTable);
                }

            }

            catch (Exception ex)
            {
                // An exception with an empty message records nothing, so Export can still return
                // an empty string.
                if (!string.IsNullOrEmpty(ex.Message))
                    AddError("Main Module", ex.Message);
            }

            finally
            {
                // dispose of export-related objects
                Dispose();

                // if there were error messages, build a string listing the messages
                if (!string.IsNullOrEmpty(outputMsg))
                    outputMsg = string.Format("ERRORS=[{0}]", outputMsg);
            }

            // return any validation error messages
            // returns an empty string if all processes completed normally
            return outputMsg;
        }


        #endregion


        #region private methods

        // this method initializes the PDF export process.
        // it define s a new PDF document and stream objects.
        private bool Initialize()
        {

            try
            {
                // An existing file is never overwritten. The error makes Initialize return false,
                // so Export adds no content.
                if (System.IO.File.Exists(OutputFilename))
                    AddError("File already exists", OutputFilename);

                else
                {
                    pdfStream = new FileStream(OutputFilename, FileMode.Create);

                    pdfDocument = new Document();

                    // A4 size
                    // Rotate as landscape
                    pdfDocument.SetPageSize(PageSize.A4.Rotate());

                    // The values are left, right, top and bottom, in points. Rotated A4 is 842 by
                    // 595 points, so the table gets 842 - 20 = 822 points of width.
                    pdfDocument.SetMargins(10, 10, 5, 5);

                    // The writer is bound before Open so that everything added later is written to
                    // pdfStream.
                    pdfWriter = PdfWriter.GetInstance(pdfDocument, pdfStream);

                    // create a PDF table with the same number of columns as the DataTable
                    pdfTable = new PdfPTable(MainDt.Columns.Count);


                    // expand table to the right margin
                    pdfTable.WidthPercentage = 100;
                    // With the width unlocked, WidthPercentage decides the width (100% of 822
                    // points) rather than a fixed total width.
                    pdfTable.LockedWidth = false;

                    // Open the document for modifications
                    pdfDocument.Open();
                }
            }

            catch
            {
                // A null MainDt ends up here, reported as an initialization failure.
                AddError("Unable to Initialize PDF document. Make sure the output folder exists.", OutputFilename);
            }


            // Returns false whenever outputMsg holds any text, not only text added in this method.
            if (string.IsNullOrEmpty(outputMsg))
                return true;
            else
                return false;

        }

        // write a trial notice at the top of the document
        private void AddTrialmark()
        {

            try
            {
                // create a PDF-compatible BaseFont object
                BaseFont baseFont = BaseFont.CreateFont(BaseFont.HELVETICA, "Cp1252", false);

                // create a new font using the above BaseFont and assign some properties
                Font fRed = new Font(baseFont, 24f, Font.ITALIC, BaseColor.Red);

                // create a new paragraph that uses the above font object, add it to it, and do some formatting
                Paragraph pRedBold = new Paragraph("THIS REPORT WAS CREATED WITH A TRIAL COMPONENT", fRed)
                {
                    Alignment = Element.ALIGN_CENTER,
                    SpacingAfter = 40f,
                    SpacingBefore = 40f

                };

                // add the paragraph to the document and set it as ready for printing
                pdfDocument.Add(pRedBold);
            }

            catch
            {
                AddError("Unable to add trial mark", null);
            }

        }

        // add a logo to the top of the document
        private void AddLogo()
        {
            try
            {
                // An empty path means no logo. A file that can't be read is reported as an error
                // instead of stopping the export.
                if (!string.IsNullOrEmpty(LogoImgPath))
                {
                    // create a new image object and load the graphic into it
                    iTextSharp.text.Image pgImage = iTextSharp.text.Image.GetInstance(LogoImgPath);

                    // add the image to the document and set it as ready for printing
                    pdfDocument.Add(pgImage);
                }

            }

            catch
            {
                AddError("Unable to add logo. Make sure the logo image is in the specified folder.", LogoImgPath);
            }
        }

        // add the title for the report
        private void AddTitle()
        {
            try
            {
                if (!string.IsNullOrEmpty(ReportTitle))
                {
                    // create a PDF-compatible BaseFont object
                    BaseFont baseFont = BaseFont.CreateFont(BaseFont.HELVETICA, "Cp1252", false);

                    // create a new font using the above BaseFont and assign some properties
                    Font fTitle = new Font(baseFont, 24f, Font.BOLD, BaseColor.Black);

                    // create a new paragraph that uses the above font object, add it to it, and do some formatting
                    Paragraph pTitle = new Paragraph(ReportTitle, fTitle)
                    {
                        Alignment = Element.ALIGN_CENTER,
                        SpacingAfter = 40f,
                        SpacingBefore = 40f

                    };

                    pdfDocument.Add(pTitle);
                }
            }

            catch
            {
                AddError("Unable to add title", LogoImgPath);
            }

        }

        // add cell to PDF
        // column names and column totals use a bold font
        private void AddCellToPDf(string cellVal, int align, bool addColSpan, bool bold=false)
        {
            PdfPCell pCell = new PdfPCell();

            try
            {
                // Header and totals cells use bold; data cells use the default Phrase font.
                if (bold)
                {
                    // create a PDF-compatible BaseFont object
                    BaseFont baseFont = BaseFont.CreateFont(BaseFont.HELVETICA, "Cp1252", false);

                    // create a new font using the above BaseFont and assign some properties
                    Font fTxtBold = new Font(baseFont, 12f, Font.BOLD, BaseColor.Black);


                    // add the value to the cell using the bold font
                    pCell.Phrase = new Phrase(cellVal, fTxtBold);
                }
                else
                    pCell.Phrase = new Phrase(cellVal);

                // If true, this cell will span across the width of the PDF table
                if (addColSpan)
                    pCell.Colspan = MainDt.Columns.Count;


                // define the cell's horizontal alignment
                pCell.HorizontalAlignment = align;


                // add the cell to the PDF table
                pdfTable.AddCell(pCell);

            }

            catch
            {
                AddError("Unable to add cell", cellVal);
            }
        }

        // add the data column names to the PDF
        private void AddColNamesToPDf()
        {
            try
            {

                // print the column names in bold
                for (int i = 0; i < MainDt.Columns.Count; i++)
                {
                    // Reads row 0, so this needs at least one row; Export checks for that first.
                    // One cell per column fills exactly one header row.
                    AddCellToPDf(MainDt.Rows[0].Table.Columns[i].ColumnName, PdfPCell.ALIGN_LEFT, false, true);
                }
            }

            catch
            {
                AddError("Unable to add column names", MainDt.Columns.Count.ToString());
            }

        }

        // add the data rows to the PDF
        private void AddDtRowsToPDf()
        {

            try
            {
                string colVal = string.Empty;
                short pdfAlign;
                bool isNumberCell = false;

                // we use this to determine whether or not to export a column as a number
                bool firstRow = true;


                // print the DataTable to the PDF
                foreach (DataRow row in MainDt.Rows)
                {
                    // cycle through each INDIVIDUAL record field
                    for (UInt16 col = 0; col < MainDt.Rows[0].Table.Columns.Count; col++)
                    {
                        // get the file column value, strip leading and trailing spaces
                        colVal = row[col].ToString().Trim();
                                                
                        // check to see if we need to preserve number-aligned
                        if (firstRow && IsColumnNumeric(colVal))
                        {
                            // Whether a column counts as numeric is decided from the first row
                            // only. If its first value parses, the column is right-aligned and
                            // eligible for totals in every later row, even for non-numeric values.
                            // A blank or text first value leaves the column centred and
                            // untotalled.
                            isNumberCell = true;
                            numberCol.Add(col);
                        }

                        else
                        {
                            // check to see if we need to preserve number-aligned for this row
                            if (numberCol.Contains(col))
                                isNumberCell = true;
                        }

                        // define PDF cell alignment
                        if (isNumberCell)
                            pdfAlign = PdfPCell.ALIGN_RIGHT;
                        else
                            pdfAlign = PdfPCell.ALIGN_CENTER;


                        // add to PDF file
                        AddCellToPDf(colVal, pdfAlign, false);


                        // reset isNumberCell to its default for the next body cell
                        isNumberCell = false;
                    }

                    // if this is the 1st record, it is no longer the fist row.
                    firstRow = false;
                }
            }

            catch
            {
                // One failure abandons the remaining rows, but cells already added stay in the
                // table.
                AddError("Unable to add row", null);
            }
        }

        // add a totals bottom row to the PDF
        private void AddDtTotalsToPDf()
        {
            string totalStr = string.Empty;
            List<string> totalsList = new List<string>();

            try
            {
                // only add totals if there are numeric columns
                if (numberCol.Count > 0)
                {
                    // generate totals string delimited by ExportRowDelimeter
                    totalStr = GenerateTotalsStr(MainDt, numberCol);

                    // convert toals string to a list
                    totalsList = totalStr.Split(new string[] { ExportRowDelimiter }, StringSplitOptions.None).ToList();


                    // print the totals string to the PDF
                    foreach (var item in totalsList)
                    {
                        // There is one cell per DataTable column, empty for columns not totalled,
                        // so the totals row lines up under the header.
                        AddCellToPDf(item, PdfPCell.ALIGN_RIGHT, false, true);
                    }
                }

            }

            catch
            {
                AddError("Unable to add totals", null);
            }
        }

        // check whether a value is a number
        private bool IsColumnNumeric(string columnValue)
        {
            bool result = false;

            // decimal.TryParse uses the current culture, so "1,5" may count as numeric on one
            // machine and not on another.
            try
            {
                // if either of the below conversions fail, result will be false
                if (Int32.TryParse(columnValue, out _) || decimal.TryParse(columnValue, out _))
                {
                    result = true;
                }
            }

            catch
            {
                AddError("Unable to validate IsColumnNumeric", columnValue);
            }

            return result;
        }

        // build the totals string, delimited by ExportRowDelimiter
        private string GenerateTotalsStr(DataTable mainDt, List<int> numericCols)
        {
            // Example with three columns where only the first and third are totalled: the loop
            // builds "10||5|". Trimming the last delimiter gives "10||5", which splits back into
            // three cells: "10", "" and "5".
            string totalStr = string.Empty;
            string total = string.Empty;

            string fieldName = string.Empty;
            // Cells that don't parse add 0 to the sum. The decimal keeps the largest scale among
            // its addends, so "1.50" and "2" total 3.50, which ToString prints in the current
            // culture.
            decimal fieldVal = 0;

            int col = 0;
            bool includeInTotals;

            try
            {
                // numericCols holds zero-based column positions, but ExcludeTotalColumnList is
                // matched against col + 1, so its entries are one-based: adding 1 excludes column
                // index 0.
                for (col = 0; col < mainDt.Columns.Count; col++)
                {
                    // get the column field name
                    fieldName = mainDt.Rows[0].Table.Columns[col].ColumnName;

                    // default total field val to emtpy because we are only adding 
                    // totals for numeric cols
                    total = string.Empty;

                    // this is a new or existing list of columns to exclude from the totals
                    // if the list is used, we will check each column in the main Dt 
                    // to see if it is included in the exclude list.
                    //we then process totals on columns not included in the exclude list
                    if (ExcludeTotalColumnList != null && ExcludeTotalColumnList.Contains(col + 1))
                        includeInTotals = false;
                    else
                        includeInTotals = true;



                    // if this is a number column, run the sum expression for the col in the DataTable
                    // also, if this column should be included in the totals, (according to the ExcludeTotalColumnList property)
                    if (numericCols.Contains(col) && includeInTotals)
                    {
                        // sum the totals in this column
                        fieldVal = mainDt.AsEnumerable().Sum(x => IsColumnNumeric(x[fieldName].ToString()) ? Convert.ToDecimal(x[fieldName]) : 0);

                        // build the totals string
                        total = fieldVal.ToString();
                    }


                    // build the totals string
                    totalStr = totalStr + total + ExportRowDelimiter;
                }

                // remove the last delemeter
                totalStr = totalStr.Substring(0, totalStr.LastIndexOf(ExportRowDelimiter));
            }

            catch
            {
                // On failure the partly built string is returned, and col names the column being
                // processed.
                AddError("Unable to generate totals numericCols", col.ToString());
            }

            return totalStr;           
        }




        // this method builds a string of errors and is used when validation fails
        private void AddError(string errorMsg, string keyValue = "")
        {
            // A null or empty keyValue gives "msg;" instead of "msg value=[key];".
            if (!string.IsNullOrEmpty(keyValue))
                outputMsg += string.Format("{0} value=[{1}];", errorMsg, keyValue);
            else
                outputMsg += string.Format("{0};", errorMsg);
        }

        // decrypt the key and return a boolean to indicate whether the key is valid or not
        private bool ValidateLicenseKey(string key)
        {
            // Any failure returns false through the catch. This covers a null key, a key shorter
            // than 20 characters, invalid Base64 and failed decryption.
            bool result = false;

            try
            {
                // The first 20 Base64 characters decode to at most 15 salt bytes; the rest of the
                // key is the ciphertext.
                byte[] salt;
                byte[] cipherBytes;

                string hiddenKey = "LICENSE_PASSPHRASE_PLACEHOLDER";



                // decode salt-key (first 20 chars of key)
                salt = Convert.FromBase64String(key.Substring(0, 20));

                // decode to the remaining text in the license key
                // remove spaces that may be introduced if the key was sent using a GET request
                key = key.Substring(20).Replace(" ", "+");
                // A '+' in Base64 arrives as a space after query-string decoding, so spaces are
                // turned back before decoding.
                cipherBytes = Convert.FromBase64String(key);



                // decrypt the license key using data from the key itself and what was compiled into the component
                using (Aes decryptor = Aes.Create())
                {
                    Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(hiddenKey, salt);


                    // parse validation key and salt to AES
                    decryptor.Key = pdb.GetBytes(32);
                    // Successive GetBytes calls continue the same derived stream, so the IV is
                    // bytes 32 to 47 of the output. Requesting the key and IV in another order or
                    // size changes both.
                    decryptor.IV = pdb.GetBytes(16);


                    // decrypt the license key
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Aes.Create defaults to CBC with PKCS7 padding, so a wrong passphrase or
                        // salt usually fails on the padding and lands in the catch.
                        using (CryptoStream cs = new CryptoStream(ms, decryptor.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(cipherBytes, 0, cipherBytes.Length);
                            // Closing flushes the final block into ms, so ms.ToArray must come
                            // after it.
                            cs.Close();
                        }
                        // The plaintext is read as UTF-16 little-endian, so it matches the ordinal
                        // comparison below only if it was encrypted in that encoding.
                        key = Encoding.Unicode.GetString(ms.ToArray());
                    }
                }


                // validate the string we just decrypted
                if (key.Equals("LICENSE_VALUE_PLACEHOLDER"))
                {
                    result = true;
                }

            }

            catch
            {
                result = false;
            }


            return result;

        }


        // finish export method
        private void Dispose()
        {
            // always close the pdfDocument object to ensure the PDF file is "finished"
            if (pdfDocument != null)
                pdfDocument.Close();



            // close the pdfStream object if it was used
            if (pdfStream != null)
                pdfStream.Close();



            // close the writer if it was initialized
            if (pdfWriter != null)
                pdfWriter.Close();



            // dispose it, close it
            if (pdfStream != null)
                pdfStream.Dispose();

        }

        #endregion


        private class SeedValues
        {
            public const string seed0 = "LICENSE_VALUE_PLACEHOLDER";

            public const string seed1 = "SEED1_PLACEHOLDER";
          
            public const string seed2 = "SEED2_PLACEHOLDER";
        }
    }
}
