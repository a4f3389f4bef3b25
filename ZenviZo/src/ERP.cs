/*
 * Two static helpers for delimited flat files. The first scans every file with a given extension
 * in a subfolder of an output path and collects the non-blank value at a zero-based column from
 * each line. The second writes a collection of dynamic rows, each treated as a string-keyed
 * dictionary, as delimited lines, flushing every 100 rows so the first batch creates or overwrites
 * the file and later batches append. Both turn a typed backslash-t delimiter into a real tab, and
 * the writer returns an exception message on failure or an empty string on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Collections.ObjectModel;

namespace ZenviZo
{
    public static class ERP
    {
        /// <summary>
        /// Gets the keys from imported flats.
        /// KeyOrder is 0 based
        /// </summary>
        /// <param name="outpath">The outpath.</param>
        /// <param name="ext">The ext.</param>
        /// <param name="KeyOrder">The key order.</param>
        /// <param name="coldelim">The coldelim.</param>
        /// <param name="ImportedSubFolder">The imported sub folder.</param>
        /// <returns></returns>
        public static List<String> GetKeysFromImportedFlats(string outpath,
                  string ext, int KeyOrder, string coldelim = ",",
                       string ImportedSubFolder = "Imported")
        {
            if (!Directory.Exists(outpath))
            {
                // Null means there is nothing to read, which differs from an empty list, returned
                // when files exist but hold no keys.
                return null;
            }

            // Converts the two-character text backslash-t into a tab character so tab-separated
            // files split correctly.
            coldelim = coldelim.Replace("\\t", "\t");
            //gets the folder to load files from:
            string impFolder = Path.Combine(outpath, ImportedSubFolder);
            if (!Directory.Exists(impFolder)) return null;

            //gets the file names to load:
            string[] foundFiles = Directory.GetFiles(impFolder, "*" + ext);
            // The search pattern is "*" plus the extension, so ".csv" searches "*.csv".
            if (foundFiles.Count() == 0) return null;

            //gets the Keys:
            List<String> keys = new List<String>();
            foreach (string file in foundFiles)
            {
                var ls = File.ReadLines(file);
                foreach (var l in ls)
                {
                    // StringSplitOptions.None keeps empty fields so positions stay aligned; for
                    // "a,,c" with KeyOrder 2 the key is "c".
                    string[] cols = l.Split(new string[] { coldelim }, StringSplitOptions.None);
                    // Lines with too few columns are skipped, while duplicate keys and any header
                    // line are kept as they are.
                    if (cols.Count() > KeyOrder)
                    {
                        if (!String.IsNullOrWhiteSpace(cols[KeyOrder]))
                        {
                            keys.Add(cols[KeyOrder]);
                        }
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Saves the table to flat.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="FileName">Name of the file.</param>
        /// <param name="flist">The flist.</param>
        /// <param name="coldelim">The coldelim.</param>
        /// <returns></returns>
        public static String SaveTableToFlat(ObservableCollection<object> table, String FileName,
                                                    IEnumerable<String> flist, string coldelim = ",")
        {
            coldelim = coldelim.Replace("\\t", "\t");
            bool FirstFile = true;
            int chunk = 0;
            int chunkSize = 100; //write 100 lines every time
            List<String> outputData = new List<String>();
            foreach (dynamic row in table)
            {
                String rowdata = "";
                int col = 0;
                if (flist == null)
                {
                    // Without a field list, the columns follow the order in which the row's
                    // dictionary enumerates its entries.
                    foreach (KeyValuePair<string, object> kvp in (IDictionary<String, object>)row)
                    {
                        if (col++ > 0) rowdata += coldelim;
                        var data = kvp.Value == null ? "" : kvp.Value.ToString();
                        // With a comma delimiter, even a padded one, commas inside values become
                        // periods, so "1,5" becomes "1.5"; any other delimiter inside a value
                        // becomes a space, so no value splits into extra columns.
                        if (coldelim.Trim() == ",")
                        {
                            data = data.Replace(",", ".");
                        }
                        else
                        {
                            data = data.Replace(coldelim, " ");
                        }
                        rowdata += data;
                    }
                }
                else
                {
                    foreach (var f in flist)
                    {
                        // The delimiter is added before the key check, so a field missing from a
                        // row still yields an empty column and the row keeps the field list's
                        // layout.
                        if (col++ > 0) rowdata += coldelim;
                        if (((IDictionary<String, object>)row).Keys.Contains(f))
                        {
                            var data = ((IDictionary<String, object>)row)[f];
                            String newdata = data == null ? "" : data.ToString();
                            if (coldelim.Trim() == ",")
                            {
                                newdata = newdata.Replace(",", ".");
                            }
                            else
                            {
                                newdata = newdata.Replace(coldelim, " ");
                            }
                            rowdata += newdata;
                        }
                    }
                }
                outputData.Add(rowdata);
                chunk++;
                // With 250 rows, this writes 100, appends 100, and the final block appends the
                // remaining 50.
                if (chunk >= chunkSize)
                {
                    try
                    {
                        //writes to disk in to file
                        if (FirstFile)
                        {
                            System.IO.File.WriteAllLines(FileName, outputData);
                        }
                        else
                        {
                            System.IO.File.AppendAllLines(FileName, outputData);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Stops at the first failure, leaving any earlier batches already on disk.
                        return ex.Message;
                    }

                    FirstFile = false;
                    outputData.Clear();
                    chunk = 0;
                }
            }

            // With an empty table, FirstFile is still true, so this creates or truncates the file
            // to zero lines.
            try
            {
                //writes the remaining lines to disk in to file

                if (FirstFile)
                {
                    System.IO.File.WriteAllLines(FileName, outputData);
                }
                else
                {
                    System.IO.File.AppendAllLines(FileName, outputData);
                }
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }

            // An empty string signals success to the caller.
            return "";
        }
    }
}
