using System;
using System.Data;
using DataTableToPDF;

namespace Example
{
    public class Program
    {
        // usage: dotnet run --project example -- out.pdf [logo.png]
        public static void Main(string[] args)
        {
            // a small DataTable: one text column and two number columns
            DataTable dt = new DataTable();
            dt.Columns.Add("Item", typeof(string));
            dt.Columns.Add("Quantity", typeof(int));
            dt.Columns.Add("Price", typeof(decimal));

            dt.Rows.Add("Apples", 10, 1.25m);
            dt.Rows.Add("Pears", 4, 2.50m);
            dt.Rows.Add("Plums", 7, 0.80m);

            DtToPdf pdf = new DtToPdf
            {
                MainDt = dt,
                OutputFilename = args[0],
                LogoImgPath = args.Length > 1 ? args[1] : string.Empty,
                ReportTitle = "Fruit Stock",
                GenerateTotals = true
            };

            // an empty result means the PDF was written without errors
            Console.WriteLine(pdf.Export());
        }
    }
}
