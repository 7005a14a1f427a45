/*
 * Runs the program end to end on a small fixed-width export and its companion file_ea.txt, then
 * checks the two workbooks and the JSON recap written beside them. Record builds each line, Run
 * writes both files to a fresh temporary folder and invokes the entry point, and each test reads
 * one output back from the folder Run returns.
 */
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace batir_echange_mi.Tests
{
    public class ProgramTests
    {
        // One fixed-width record, laid out as Program.cs reads it (196 characters).
        static string Record(string type, string refInt, string refExt, string ligne1, string niveau, string dateCreation,
            string indice, string af2, string af3, string af41, string af42)
        {
            // Every field is padded to a fixed width, so a short or empty value keeps later fields
            // in place; the four 15-wide fields and the 3-wide "D" are constants no test checks.
            return type.PadRight(2) + refInt.PadRight(10) + refExt.PadRight(12) + ligne1.PadRight(30) + "".PadRight(30)
                + niveau.PadRight(5) + dateCreation.PadRight(8) + indice.PadRight(4) + "2".PadRight(15) + "3".PadRight(15)
                + "4".PadRight(15) + "5".PadRight(15) + "D".PadRight(3) + af2.PadRight(8) + af3.PadRight(8)
                + af41.PadRight(8) + af42.PadRight(8);
        }

        // Writes an export and its file_ea.txt to a new folder and runs the program on the export.
        static string Run()
        {
            // A random folder per call means every test calls Run itself and never reads another
            // test's outputs.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string export = Path.Combine(dir, "export.txt");
            File.WriteAllLines(export, new[]
            {
                "00HEADER",
                Record("01", "42", "  EXT-1 ", "1 rue A", "Const", "20230415", "1.5", "20230501", "", "20240101", ""),
                Record("02", "43", "EXT-2", "skipped", "Rehab", "20230415", "1", "", "", "", ""),
                Record("01", "44", "EXT-3", "2 rue B", "", "2023041", "", "", "20230601", "", ""),
            });
            // The companion sits next to the export as file_ea.txt; its one 01 record is what the
            // ea_file.xlsx test expects.
            File.WriteAllLines(Path.Combine(dir, "file_ea.txt"), new[]
            {
                "00HEADER",
                Record("01", "7", "EA-1", "3 rue C", "Rehab", "20220101", "1", "20220202", "", "", "20221231"),
            });
            // A culture with comma decimals, to check that dot decimals still read as decimals.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            // Main is static, so the target is null, and its string[] argument is wrapped in an
            // object[] for Invoke.
            Assembly.Load("batir_echange_mi").EntryPoint.Invoke(null, new object[] { new[] { export } });
            CultureInfo.CurrentCulture = culture;
            return dir;
        }

        static ExcelWorksheet Sheet(string dir, string name)
        {
            // Opens the first worksheet of a workbook the program wrote into dir.
            return new ExcelPackage(new FileInfo(Path.Combine(dir, name))).Workbook.Worksheets.First();
        }

        [Fact]
        public void Export_records_01_become_rows_of_file_xlsx()
        {
            var sheet = Sheet(Run(), "file.xlsx");
            Assert.Equal("mi_ref_int", sheet.Cells["A1"].Text);
            Assert.Equal("date_fin_af4_2", sheet.Cells["P1"].Text);
            // Row 2 holds ref 42: the external reference comes back trimmed, yyyyMMdd dates show
            // as dd/MM/yyyy, and "1.5" reads as 1.5 under fr-FR.
            Assert.Equal(42, sheet.Cells["A2"].GetValue<int>());
            Assert.Equal("EXT-1", sheet.Cells["B2"].Text);
            Assert.Equal("Const", sheet.Cells["E2"].Text);
            Assert.Equal("15/04/2023", sheet.Cells["F2"].Text);
            Assert.Equal(1.5, sheet.Cells["G2"].GetValue<double>());
            Assert.Equal("01/05/2023", sheet.Cells["M2"].Text);
            Assert.Equal("01/01/2024", sheet.Cells["O2"].Text);
            // The "02" record leaves no gap; the 7-character date and the blank number leave their cells empty.
            Assert.Equal(44, sheet.Cells["A3"].GetValue<int>());
            Assert.Null(sheet.Cells["G3"].Value);
            Assert.Equal("", sheet.Cells["E3"].Text);
            Assert.Equal("", sheet.Cells["F3"].Text);
            // The 00 header line adds no row, so the two 01 records fill rows 2 and 3 only.
            Assert.Null(sheet.Cells["A4"].Value);
        }

        [Fact]
        public void Companion_records_01_become_rows_of_ea_file_xlsx()
        {
            var sheet = Sheet(Run(), "ea_file.xlsx");
            Assert.Equal("mi_ref_int", sheet.Cells["A1"].Text);
            Assert.Equal(7, sheet.Cells["A2"].GetValue<int>());
            Assert.Equal("Rehab", sheet.Cells["E2"].Text);
            // P2 comes from the last 8-character field, filled only on this companion record.
            Assert.Equal("31/12/2022", sheet.Cells["P2"].Text);
            Assert.Null(sheet.Cells["A3"].Value);
        }

        [Fact]
        public void Recap_counts_the_records_of_both_files()
        {
            var recap = JObject.Parse(File.ReadAllText(Path.Combine(Run(), "recap.txt")));
            // The expected counts fit the 01 records of both files: refs 42, 44 and 7 give one
            // Const, one blank and one Rehab level, af2 dates on 42 and 7, an af3 date on 44, and
            // af4 dates on 42 and 7.
            Assert.Equal(3, (int)recap["nb_total"]);
            Assert.Equal(1, (int)recap["recons_count"]);
            Assert.Equal(1, (int)recap["rehab_count"]);
            Assert.Equal(1, (int)recap["ni_count"]);
            Assert.Equal(0, (int)recap["af_1_count"]);
            Assert.Equal(2, (int)recap["af_2_count"]);
            Assert.Equal(1, (int)recap["af_3_count"]);
            Assert.Equal(2, (int)recap["af_4_count"]);
        }
    }
}
