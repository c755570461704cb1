/*
 * Reads comma-separated sheets into named tables, where each row maps a header to its cell text,
 * and offers typed and ranged accessors over those tables. LoadTables fills one shared dictionary.
 * It reads every text asset under the Sheets resource folder, then the sheets bundle of each
 * installed DLC, and it skips the work when tables already exist unless forced. Parse splits text
 * into lines and calls ReadTable repeatedly. Each call reads lines up to the end of one table and
 * appends its rows to the table of that name, so a later sheet with the same name adds rows to the
 * earlier one. GetTable and GetAllTables need LoadTables to have run first.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Derelicts
{
    /// <summary>
    /// A list of rows. Name is the table's title line and Sheet is the sheet name that was current
    /// when the table was read. A row lacks a column when its line had fewer cells than the header.
    /// </summary>
    public class CSVTable : List<Dictionary<string, string>>
    {
        public string Name { get; set; }
        public string Sheet { get; set; }

        /// <summary>
        /// Indexes the cell directly, so a missing column throws KeyNotFoundException, while text
        /// that does not parse gives 0.
        /// </summary>
        public float GetFloat(int row, string column)
        {
            float val = 0;
            CSVReader.TryParseFloat(this[row][column], out val);
            return val;
        }

        /// <summary>
        /// Reads a cell that holds either a number or 'low-high'. For '2-5' the split gives two
        /// tokens and the result is Random.Range(2, 5), a float that can equal either end. A value
        /// that splits into one token, such as '-3', falls back to GetFloat, which reads it as -3.
        /// Tokens that do not parse also fall back to GetFloat.
        /// </summary>
        public float GetRangedFloat(int row, string column)
        {
            if (this[row].ContainsKey(column) == false)
            {
                Debug.LogError("GetRangedFloat failed in table " + Name + ", row " + row);
                return 0;
            }

            string val = this[row][column];
            if (!val.Contains("-"))
            {
                return GetFloat(row, column);
            }

            string[] tokens = val.Split(new char[] { '-' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length != 2)
            {
                return GetFloat(row, column);
            }

            float x, y;
            if (CSVReader.TryParseFloat(tokens[0], out x) && CSVReader.TryParseFloat(tokens[1], out y))
            {
                return Random.Range(x, y);
            }
            else
            {
                return GetFloat(row, column);
            }
        }

        /// <summary>
        /// Works like GetRangedFloat, but the curve shapes the uniform random fraction before it is
        /// scaled into the range. For '10-20' and a curve value of 0.25 the result is 10 + 0.25 *
        /// 10 = 12.5. The curve's output is not clamped, so a value outside 0..1 lands outside the
        /// range.
        /// </summary>
        public float GetWeightedRangedFloat(int row, string column, AnimationCurve curve)
        {
            if (this[row].ContainsKey(column) == false)
            {
                Debug.LogError("GetWeightedRangedFloat failed in table " + Name + ", row " + row);
                return 0;
            }

            string val = this[row][column];
            if (!val.Contains("-"))
            {
                return GetFloat(row, column);
            }

            string[] tokens = val.Split(new char[] { '-' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length != 2)
            {
                return GetFloat(row, column);
            }

            float x, y;
            if (CSVReader.TryParseFloat(tokens[0], out x) && CSVReader.TryParseFloat(tokens[1], out y))
            {
                float r = curve.Evaluate(Random.value);
                return x + (r * (y - x));
            }
            else
            {
                return GetFloat(row, column);
            }
        }

        /// <summary>
        /// Uses the default int parse with no culture argument, so '3.5' or an empty cell gives 0.
        /// A missing column throws, as it does in GetFloat.
        /// </summary>
        public int GetInt(int row, string column)
        {
            int val = 0;
            int.TryParse(this[row][column], out val);
            return val;
        }

        /// <summary>
        /// A missing column logs an error and returns 0. A plain value, or one that does not split
        /// into two integers, falls back to GetInt.
        /// </summary>
        public int GetRangedInt(int row, string column)
        {
            if (this[row].ContainsKey(column) == false)
            {
                Debug.LogError("GetRangedInt failed in table " + Name + ", row " + row);
                return 0;
            }

            string val = this[row][column];
            if (!val.Contains("-"))
            {
                return GetInt(row, column);
            }

            string[] tokens = val.Split(new char[] { '-' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length != 2)
            {
                return GetInt(row, column);
            }

            int x, y;
            if (int.TryParse(tokens[0], out x) && int.TryParse(tokens[1], out y))
            {
                // The int overload of Random.Range excludes its upper bound, so '3-5' calls
                // Random.Range(3, 6) and yields 3, 4 or 5.
                return Random.Range(x, y + 1); // inclusive
            }
            else
            {
                return GetInt(row, column);
            }
        }

        /// <summary>
        /// Writes both bounds without picking a random value: '7' gives 7 and 7, and '2-6' gives 2
        /// and 6. Both bounds stay 0 when the column is missing or the value splits into fewer than
        /// two tokens, as '-4' does. A third token is ignored.
        /// </summary>
        public void GetIntRange(int row, string column, out int min, out int max)
        {
            min = 0;
            max = 0;

            if (this[row].ContainsKey(column) == false)
            {
                Debug.LogError("GetIntRange failed in table " + Name + ", row " + row);
                return;
            }

            string val = this[row][column];
            if (!val.Contains("-"))
            {
                if (int.TryParse(val, out min))
                {
                    max = min;
                }
                return;
            }

            string[] tokens = val.Split(new char[] { '-' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2)
            {
                return;
            }

            int.TryParse(tokens[0], out min);
            int.TryParse(tokens[1], out max);
        }

        /// <summary>
        /// Splits on commas and spaces and drops empty pieces, so 'a, b,,c' gives a, b and c. A
        /// missing column logs an error and gives an empty array.
        /// </summary>
        public string[] GetStringArray(int row, string column)
        {
            if (this[row].ContainsKey(column) == false)
            {
                Debug.LogError("GetStringArray failed in table " + Name + ", row " + row);
                return new string[0];
            }

            string val = this[row][column];
            return val.Split(new char[] { ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public static class CSVReader
    {
        /// <summary>
        /// Holds the result of LoadTables and stays null until LoadTables first runs.
        /// </summary>
        static Dictionary<string, CSVTable> _tables;

        /// <summary>
        /// For a,"b,c",d the lookahead finds an odd number of quotes after the inner comma, so the
        /// line splits into a, "b,c" and d. ReadTable trims the quotes later.
        /// </summary>
        private static readonly string SPLIT_RE = @",(?=(?:[^""]*""[^""]*"")*(?![^""]*""))"; // split on commas not inside quotes
        /// <summary>
        /// Accepts any line-break convention. Blank lines become empty strings, which ReadTable
        /// treats as table ends.
        /// </summary>
        private static readonly string LINE_SPLIT_RE = @"\r\n|\n\r|\n|\r";
        /// <summary>
        /// Only double quotes are trimmed, from both ends of table names and cells.
        /// </summary>
        private static readonly char[] TRIM_CHARS = new char[] { '\"' };

        /// <summary>
        /// Table numbers always use a decimal point, so they are read the same under every culture.
        /// </summary>
        public static bool TryParseFloat(string text, out float value)
        {
            // AllowThousands lets '1,000.5' parse as 1000.5 with the invariant culture.
            return float.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// LoadTables sets this for each Resources asset, and ReadTable copies it into every table
        /// it creates. Parsing from bundles or through LoadSingleSheet leaves the last value in
        /// place.
        /// </summary>
        static string _currentSheet;

        public static Dictionary<string, CSVTable> GetAllTables()
        {
            return _tables;
        }

        private static readonly string TablePath = "Sheets";
        
        public static void LoadTables(bool force = false)
        {
            // Returns early when tables are already loaded, unless force is set.
            if (_tables != null && _tables.Count > 0 && !force)
            {
                return;
            }
            
            Debug.Log("reload tables");
                        
            // A forced reload builds a new dictionary, so tables fetched before the reload keep
            // their old rows.
            _tables = new Dictionary<string, CSVTable>();

            TextAsset[] assets = Resources.LoadAll<TextAsset>(TablePath);
            foreach (TextAsset asset in assets)
            {
                _currentSheet = asset.name;
                Parse(asset.text, _tables);
            }

            IDLCManager data = GameManager.SaveManager.DLC;
            List<int> dlcs = data.GetInstalledDLCs();
            
            foreach (int dlcId in dlcs)
            {
                // DLC ids count from zero in the bundle name, so id 0 reads from the DLC1 bundle
                // path.
                string assetBundlePath = AssetLoader.GetBundlePath("DLC" + (dlcId + 1));
                if (System.IO.Directory.Exists(assetBundlePath))
                {
                    // Only a bundle named sheets inside that folder is read. A missing folder or a
                    // null bundle skips the DLC without an error.
                    AssetBundle bundle = AssetLoader.LoadBundle(System.IO.Path.Combine(assetBundlePath, "sheets"));
                    if (bundle != null)
                    {
                        TextAsset[] assetsInBundle = bundle.LoadAllAssets<TextAsset>();
                        foreach (TextAsset asset in assetsInBundle)
                        {
                            Parse(asset.text, _tables);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses one asset into the given dictionary, or into a new one, without touching the
        /// shared tables. A missing asset returns the dictionary unchanged.
        /// </summary>
        public static Dictionary<string, CSVTable> LoadSingleSheet(string assetPath, Dictionary<string, CSVTable> tables = null)
        {
            if (tables == null)
            {
                tables = new Dictionary<string, CSVTable>();
            }

            TextAsset textAsset = AssetPathAttribute.AssetPath.Load<TextAsset>(assetPath);
            if (textAsset != null)
            {
                Parse(textAsset.text, tables);
            }

            return tables;
        }

        public static CSVTable GetTable(string name)
        {
            // Unknown names return null. A call before LoadTables throws, because _tables is still
            // null.
            if (!_tables.ContainsKey(name))
            {
                return null;
            }

            return _tables[name];
        }

        public static void Parse(string data, Dictionary<string, CSVTable> tables)
        {
            string[] lines = Regex.Split(data, LINE_SPLIT_RE);
            // Text with fewer than two lines holds no table, since a table needs at least a name
            // line, a header line and a row.
            if (lines.Length <= 1)
            {
                return;
            }

            // All ReadTable calls share one enumerator, so each call resumes where the previous
            // table ended.
            IEnumerator<string> iter = ((IEnumerable<string>)lines).GetEnumerator();

            bool ret;

            do
            {
                // The loop stops once ReadTable reaches the end of the lines without finishing a
                // table.
                ret = ReadTable(iter, tables);
            }
            while (ret == true);
        }

        /// <summary>
        /// When the name already exists, the new rows are added to the existing table, which keeps
        /// its own Name and Sheet. Otherwise the new table is stored as it is.
        /// </summary>
        private static void AppendToTable(Dictionary<string, CSVTable> tables, string tableName, CSVTable lines)
        {
            CSVTable current = lines;

            if (tables.ContainsKey(tableName))
            {
                current = tables[tableName];
                current.AddRange(lines);
            }

            tables[tableName] = current;
        }

        /// <summary>
        /// Walks the lines as a small state machine. The first line with a non-empty first cell is
        /// the name, the next line is the header, and later lines are rows until a line whose first
        /// cell is empty. It returns true after a table end, even for a table with no rows, which
        /// is then dropped. At the end of input it returns false unless a named table with rows is
        /// still pending.
        /// </summary>
        private static bool ReadTable(IEnumerator<string> lines, Dictionary<string, CSVTable> tables)
        {
            CSVTable current = new CSVTable();
            current.Sheet = _currentSheet;
            string currentName = null;
            string[] headers = null;
            bool foundName = false;

            while (lines.MoveNext())
            {
                string[] tokens = Regex.Split(lines.Current, SPLIT_RE);
                if (tokens.Length == 0)
                {
                    continue;
                }
                
                // Lines whose first cell starts with #, quoted or not, are skipped at every stage.
                if (tokens[0].StartsWith("#") || tokens[0].StartsWith("\"#"))
                {
                    // line is a comment
                    continue;
                }

                // A blank line, or any line with an empty first cell, ends a table only once both
                // the name and the header are known. Before that it is skipped.
                if (tokens[0] == "")
                {
                    if (currentName != null && headers != null)
                    {
                        // end of table
                        if (current.Count > 0)
                        {
                            current.Name = currentName;
                            AppendToTable(tables, currentName, current);
                        }
                        return true;
                    }
                }
                else if (currentName == null)
                {
                    currentName = tokens[0].TrimStart(TRIM_CHARS).TrimEnd(TRIM_CHARS);
                    foundName = true;
                }
                else if (headers == null)
                {
                    // Header cells are used as keys exactly as split, quotes included.
                    headers = tokens;
                }
                else
                {
                    Dictionary<string, string> row = new Dictionary<string, string>();
                    // Cells past the header count are dropped, and missing trailing cells leave
                    // their columns out of the row.
                    for (int i = 0; i < headers.Length && i < tokens.Length; i++)
                    {
                        string value = tokens[i];
                        // Strips the surrounding quotes and removes every backslash from the cell.
                        value = value.TrimStart(TRIM_CHARS).TrimEnd(TRIM_CHARS).Replace("\\", "");
                        row[headers[i]] = value;
                    }
                    current.Add(row);
                }
            }

            if (foundName && currentName != null)
            {
                if (current.Count > 0)
                {
                    // expected, but no end of table, so we finish up here
                    current.Name = currentName;
                    AppendToTable(tables, currentName, current);
                    // Returning true makes Parse call ReadTable again. That call finds no more
                    // lines and returns false.
                    return true;
                }
            }

            return false;
        }
    }
}
