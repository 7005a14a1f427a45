/*
 * Converts two fixed-width text exports into Excel workbooks and a JSON summary of counts. Main
 * takes the path of the main export and builds the companion export path, both output workbook
 * paths and the summary path from that file's folder, then copies one embedded template into each
 * workbook. Each export is read line by line. Lines of type 01 are cut into sixteen fields at
 * fixed offsets, reshaped by get_date and get_float, and written as one worksheet row per record.
 * A single Recap gathers counts over both exports and is written only after both workbooks are
 * saved, so an exception in either pass writes no summary.
 */
using Newtonsoft.Json;
using OfficeOpenXml;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace batir_echange_mi
{
    class Program
    {

        /// <summary>
        /// Counters shared by both passes. The serializer picks up public fields, so save writes
        /// them as JSON whose keys are these field names.
        /// </summary>
        class Recap
        {
            /// <summary>
            /// Counts every type 01 record from both exports, including those whose level field
            /// matches none of the three tests in Main.
            /// </summary>
            public int nb_total = 0;
            /// <summary>
            /// These three count records whose level field is Const, Rehab or blank. Any other text
            /// is counted by nb_total alone, so the three need not add up to it.
            /// </summary>
            public int recons_count = 0;
            public int rehab_count = 0;
            public int ni_count = 0;

            /// <summary>
            /// Never incremented, so it is always written as 0.
            /// </summary>
            public int af_1_count = 0;
            /// <summary>
            /// Each counts records whose matching date field is non-blank after trimming.
            /// </summary>
            public int af_2_count = 0;
            public int af_3_count = 0;
            /// <summary>
            /// Counts a record once when either of its two end dates is non-blank, so a record with
            /// both end dates still adds one.
            /// </summary>
            public int af_4_count = 0;

            /// <summary>
            /// Writes the counters to path as a single JSON object, replacing any existing file
            /// rather than appending to it.
            /// </summary>
            public void save(string path)
            {
                File.WriteAllText(path, JsonConvert.SerializeObject(this));
            }

        }
        /// <summary>
        /// Turns an eight-character year-month-day string into day/month/year text by moving
        /// substrings; for example, 12345678 becomes 78/56/1234. Any other length, blank included,
        /// gives an empty string. The characters are not checked as digits, and the cell receives
        /// text rather than an Excel date.
        /// </summary>
        static string get_date(string input)
        {
            string result = string.Empty;
            if (input.Length == 8)
            {
                string annee = input.Substring(0, 4);
                string mois = input.Substring(4, 2);
                string jour = input.Substring(6, 2);
                result = jour + "/" + mois + "/" + annee;
            }
            return result;
        }

        /// <summary>
        /// Reads a numeric field: dot decimals whatever the machine culture, else the machine
        /// culture's own form. A blank field yields null, which leaves its cell empty.
        /// </summary>
        static float? get_float(string input)
        {
            float result;
            // Callers pass trimmed fields, so an all-space field arrives here as empty and yields
            // null.
            if (input == string.Empty)
            {
                return null;
            }
            // The invariant culture is tried first, so 12.5 parses the same on any machine
            // whatever its regional settings.
            if (float.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            // Fallback for the machine culture, such as a comma decimal on a French-culture
            // system. If this also fails it throws FormatException, which ends the run.
            return float.Parse(input);
        }

        /// <summary>
        /// Expects args[0] to be the main export path. Every other path is built beside it, so the
        /// companion export must sit in the same folder under its fixed name.
        /// </summary>
        static void Main(string[] args)
        {
            string FICHIER_TXT = args[0];
            string echange_mi_file_path = Path.Combine(Path.GetDirectoryName(FICHIER_TXT), "file.xlsx");
            string FICHIER_EA_TXT = Path.Combine(Path.GetDirectoryName(FICHIER_TXT), "file_ea.txt");
            string ea_file_path = Path.Combine(Path.GetDirectoryName(FICHIER_TXT), "ea_file.xlsx");
            string bdx_recap_txt_path = Path.Combine(Path.GetDirectoryName(FICHIER_TXT), "recap.txt");

            // Both workbooks are reset from the same embedded template on every run, replacing
            // earlier output before any input is read.
            File.WriteAllBytes(echange_mi_file_path, Properties.Resources.echange_mi_template);
            File.WriteAllBytes(ea_file_path, Properties.Resources.echange_mi_template);
            // RECAP
            var recap = new Recap();

            // FILES

            using (var package = new ExcelPackage(new FileInfo(echange_mi_file_path)))
            {
                // Only the template's first worksheet is filled; any other sheets are saved
                // unchanged.
                var sheet = package.Workbook.Worksheets.First();
                // Next row to write. Records start at row 2, leaving row 1 as the template has it.
                int index = 2;
                using (StreamReader read = new StreamReader(FICHIER_TXT))
                {
                    // Discards the first line so it is never parsed as a record. On an empty file
                    // the loop condition reads null at once and no rows are written.
                    string line = read.ReadLine();
                    while ((line = read.ReadLine()) != null)
                    {

                        //=Mid(A2;3;10)
                        int index_line = 0;

                        // Short or right-trimmed lines read as blank fields.
                        line = line.PadRight(196);
                        // Type de ligne
                        string type_ligne = line.Substring(index_line, 2).Trim();
                        // The type code occupies characters 0 and 1, and every later field starts
                        // from offset 2.
                        index_line = 2;


                        // Only type 01 lines are records. Any other type is skipped without
                        // touching the sheet, the row counter or the recap.
                        if (type_ligne == "01")
                        {
                            recap.nb_total += 1;


                            //Colonne 3
                            string mi_ref_int = line.Substring(index_line, 10).Trim();
                            // Each width is added after its field is cut, so the fields start at
                            // 2, 12, 24, 54, 84, 89, 97, 101, 116, 131, 146, 161, 164, 172, 180
                            // and 188. Changing one width shifts every later field.
                            index_line += 10;
                            //Colonne 4
                            string mi_ref_ext = line.Substring(index_line, 12).Trim();
                            index_line += 12;
                            //Colonne 5
                            string locendlib_ligne1 = line.Substring(index_line, 30).Trim();
                            index_line += 30;
                            //Colonne 6
                            string locendlib_ligne2 = line.Substring(index_line, 30).Trim();
                            index_line += 30;
                            //Colonne 7
                            string niveau_reno = line.Substring(index_line, 5).Trim();
                            index_line += 5;
                            //Colonne 9
                            string date_creation = line.Substring(index_line, 8).Trim();
                            index_line += 8;

                            // Compared exactly after trimming, so a case or spelling variant falls
                            // into none of the three counters.
                            if (niveau_reno == "Const")
                            {
                                recap.recons_count += 1;
                            }
                            else if (niveau_reno == "Rehab")
                            {
                                recap.rehab_count += 1;
                            }
                            else if (niveau_reno == string.Empty)
                            {
                                recap.ni_count += 1;
                            }

                            //Colonne 10

                            string indice_reno_avant = line.Substring(index_line, 4).Trim();
                            index_line += 4;
                            //Colonne 11

                            string epr_etat = line.Substring(index_line, 15).Trim();
                            index_line += 15;
                            //Colonne 12

                            string eff_thermique_inf = line.Substring(index_line, 15).Trim();
                            index_line += 15;
                            //Colonne 13
                            string eff_thermique_sup = line.Substring(index_line, 15).Trim();
                            index_line += 15;
                            //Colonne 14
                            string eff_thermique_total = line.Substring(index_line, 15).Trim();
                            index_line += 15;

                            //Colonne 15
                            string couleur_dpe_avant = line.Substring(index_line, 3).Trim();
                            index_line += 3;


                            //Colonne 16
                            string date_creation_af2 = line.Substring(index_line, 8).Trim();
                            index_line += 8;
                            //Colonne 17
                            string date_creation_af3 = line.Substring(index_line, 8).Trim();
                            index_line += 8;
                            //Colonne 18
                            string date_fin_af4_1 = line.Substring(index_line, 8).Trim();
                            // The offset is now 188. The last eight-character field ends at 196,
                            // the length lines are padded to, so no field can reach past the end
                            // of the string.
                            index_line += 8;
                            //Colonne 19
                            string date_fin_af4_2 = line.Substring(index_line, 8).Trim();

                            // int.Parse throws on a blank or non-numeric reference, which aborts the
                            // run before the workbook is saved.
                            sheet.Cells["A" + index.ToString()].Value = int.Parse(mi_ref_int);
                            sheet.Cells["B" + index.ToString()].Value = mi_ref_ext;
                            sheet.Cells["C" + index.ToString()].Value = locendlib_ligne1;
                            sheet.Cells["D" + index.ToString()].Value = locendlib_ligne2;
                            sheet.Cells["E" + index.ToString()].Value = niveau_reno;
                            // A date field of the wrong length becomes an empty string in its cell
                            // rather than an error.
                            sheet.Cells["F" + index.ToString()].Value = get_date(date_creation);
                            // Numbers are stored as float, so a value in one of the
                            // fifteen-character fields with more significant digits than float
                            // keeps is rounded in the cell.
                            sheet.Cells["G" + index.ToString()].Value = get_float(indice_reno_avant);
                            sheet.Cells["H" + index.ToString()].Value = get_float(epr_etat);
                            sheet.Cells["I" + index.ToString()].Value = get_float(eff_thermique_inf);
                            sheet.Cells["J" + index.ToString()].Value = get_float(eff_thermique_sup);
                            sheet.Cells["K" + index.ToString()].Value = get_float(eff_thermique_total);
                            sheet.Cells["L" + index.ToString()].Value = couleur_dpe_avant;
                            sheet.Cells["M" + index.ToString()].Value = get_date(date_creation_af2);
                            sheet.Cells["N" + index.ToString()].Value = get_date(date_creation_af3);
                            sheet.Cells["O" + index.ToString()].Value = get_date(date_fin_af4_1);
                            sheet.Cells["P" + index.ToString()].Value = get_date(date_fin_af4_2);



                            // The recap tests the raw trimmed text, not the get_date result, so a
                            // malformed date still counts even though its cell was written empty.
                            if (date_creation_af2.Length > 0)
                            {
                                recap.af_2_count += 1;
                            }
                            if (date_creation_af3.Length > 0)
                            {
                                recap.af_3_count += 1;
                            }
                            if (date_fin_af4_1.Length > 0 || date_fin_af4_2.Length > 0)
                            {
                                recap.af_4_count += 1;
                            }

                            // Advanced only inside the 01 branch, so skipped lines leave no empty
                            // rows in the sheet.
                            index += 1;
                        }
                    }
                }

                package.Save(); //Save the workbook.
            }

            // EA

            using (var package = new ExcelPackage(new FileInfo(ea_file_path)))
            {
                // Same layout and parsing as the main export, written to the second workbook with
                // its own row counter starting again at row 2.
                var sheet = package.Workbook.Worksheets.First();
                int ea_index = 2;
                using (StreamReader read = new StreamReader(FICHIER_EA_TXT))
                {
                    // The companion file's first line is dropped as well. If the companion file
                    // does not exist, the StreamReader constructor throws after the main workbook
                    // has already been saved.
                    string line = read.ReadLine();
                    while ((line = read.ReadLine()) != null)
                    {

                        //=Mid(A2;3;10)
                        int index_line = 0;

                        // Short or right-trimmed lines read as blank fields.
                        line = line.PadRight(196);
                        // Type de ligne
                        string type_ligne = line.Substring(index_line, 2).Trim();
                        index_line = 2;


                        if (type_ligne == "01")
                        {
                            // The recap is shared with the main file, so companion records add
                            // to the same counters.
                            recap.nb_total += 1;


                            //Colonne 3
                            string mi_ref_int = line.Substring(index_line, 10).Trim();
                            index_line += 10;
                            //Colonne 4
                            string mi_ref_ext = line.Substring(index_line, 12).Trim();
                            index_line += 12;
                            //Colonne 5
                            string locendlib_ligne1 = line.Substring(index_line, 30).Trim();
                            index_line += 30;
                            //Colonne 6
                            string locendlib_ligne2 = line.Substring(index_line, 30).Trim();
                            index_line += 30;
                            //Colonne 7
                            string niveau_reno = line.Substring(index_line, 5).Trim();
                            index_line += 5;
                            //Colonne 9
                            string date_creation = line.Substring(index_line, 8).Trim();
                            index_line += 8;

                            if (niveau_reno == "Const")
                            {
                                recap.recons_count++;
                            }
                            else if (niveau_reno == "Rehab")
                            {
                                recap.rehab_count++;
                            }
                            else if (niveau_reno == string.Empty)
                            {
                                recap.ni_count++;
                            }

                            //Colonne 10

                            string indice_reno_avant = line.Substring(index_line, 4).Trim();
                            index_line += 4;
                            //Colonne 11

                            string epr_etat = line.Substring(index_line, 15).Trim();
                            index_line += 15;
                            //Colonne 12

                            string eff_thermique_inf = line.Substring(index_line, 15).Trim();
                            index_line += 15;
                            //Colonne 13
                            string eff_thermique_sup = line.Substring(index_line, 15).Trim();
                            index_line += 15;
                            //Colonne 14
                            string eff_thermique_total = line.Substring(index_line, 15).Trim();
                            index_line += 15;

                            //Colonne 15
                            string couleur_dpe_avant = line.Substring(index_line, 3).Trim();
                            index_line += 3;


                            //Colonne 16
                            string date_creation_af2 = line.Substring(index_line, 8).Trim();
                            index_line += 8;
                            //Colonne 17
                            string date_creation_af3 = line.Substring(index_line, 8).Trim();
                            index_line += 8;
                            //Colonne 18
                            string date_fin_af4_1 = line.Substring(index_line, 8).Trim();
                            index_line += 8;
                            //Colonne 19
                            string date_fin_af4_2 = line.Substring(index_line, 8).Trim();

                            // A blank or non-numeric reference throws here, stopping the run after
                            // the main workbook is saved but before this workbook and the recap
                            // are written.
                            sheet.Cells["A" + ea_index.ToString()].Value = int.Parse(mi_ref_int);
                            sheet.Cells["B" + ea_index.ToString()].Value = mi_ref_ext;
                            sheet.Cells["C" + ea_index.ToString()].Value = locendlib_ligne1;
                            sheet.Cells["D" + ea_index.ToString()].Value = locendlib_ligne2;
                            sheet.Cells["E" + ea_index.ToString()].Value = niveau_reno;
                            sheet.Cells["F" + ea_index.ToString()].Value = get_date(date_creation);
                            sheet.Cells["G" + ea_index.ToString()].Value = get_float(indice_reno_avant);
                            sheet.Cells["H" + ea_index.ToString()].Value = get_float(epr_etat);
                            sheet.Cells["I" + ea_index.ToString()].Value = get_float(eff_thermique_inf);
                            sheet.Cells["J" + ea_index.ToString()].Value = get_float(eff_thermique_sup);
                            sheet.Cells["K" + ea_index.ToString()].Value = get_float(eff_thermique_total);
                            sheet.Cells["L" + ea_index.ToString()].Value = couleur_dpe_avant;
                            sheet.Cells["M" + ea_index.ToString()].Value = get_date(date_creation_af2);
                            sheet.Cells["N" + ea_index.ToString()].Value = get_date(date_creation_af3);
                            sheet.Cells["O" + ea_index.ToString()].Value = get_date(date_fin_af4_1);
                            sheet.Cells["P" + ea_index.ToString()].Value = get_date(date_fin_af4_2);



                            if (date_creation_af2.Length > 0)
                            {
                                recap.af_2_count += 1;
                            }
                            if (date_creation_af3.Length > 0)
                            {
                                recap.af_3_count += 1;
                            }
                            // As in the main pass, a record with both end dates filled adds only
                            // one to af_4_count.
                            if (date_fin_af4_1.Length > 0 || date_fin_af4_2.Length > 0)
                            {
                                recap.af_4_count += 1;
                            }

                            // Kept separate from the main pass's index, so the rows in this sheet
                            // do not depend on how many main records were written.
                            ea_index += 1;
                        }
                    }
                }

                package.Save(); //Save the workbook.
            }

            // The recap is written last, once both files have been read.
            recap.save(bdx_recap_txt_path);
        }
    }
}
