/*
 * Loads key | value lines into a dictionary, plus a list that keeps key order for printing and
 * saving. Keys are lower-cased and trimmed, values are only trimmed, and a value of ? is asked for
 * on the console during loading. The Get methods throw for unknown keys. EnsureStr and EnsureInt
 * instead keep prompting until the value is acceptable, then store the accepted value back through
 * Set.
 */
using System;
using System.Collections.Generic;


namespace JallaLin {
    public class Config {
        private string path;
        private Dictionary<string,string> map = new Dictionary<string,string>();
        private ArrayList<string> keys = new ArrayList<string>();

        public Config() { }
        public Config(string path) {
            this.path = path;
            string[] lines = Reader.ReadLines(path);
            lines = Helper.FilterComments(lines);
            for(int i=0; i<lines.Length; i++) {
                string line = lines[i];
                // A line with no separator becomes a key with a null value. It is left out of
                // keys, so Has finds it but ToString and SaveAs skip it.
                if(line.IndexOf('|')==-1) {
                    string k = line.ToLower().Trim();
                    // Dictionary.Add throws on a repeated key, so a duplicate line aborts loading.
                    map.Add(k,null);
                } else {
                    string k = line.Split('|')[0].ToLower().Trim();
                    // Only the text between the first and second separator is kept; anything after
                    // a second separator is dropped.
                    string v = line.Split('|')[1].Trim();
                    if(v.Equals("?")) {
                        Console.Write(k + ": ");
                        v = ConsoleIn.GetStringInput();
                    }

                    map.Add(k,v);
                    keys.Add(k);
                }
            }
        }

        public override string ToString() {
            string result = "loaded " + path + "\n\n";
            for(int i=0; i<keys.Size(); i+=1) {
                string k = keys.Get(i);
                string v = map[k];
                if(v==null) {
                    v = "[none]";
                }

                if(i!=0) {
                    result += "\n";
                }
                result += "  " + k + "\t= " + v;
            }
            return result;
        }

        public void SaveAs(string path) {
            string[] lines = new string[keys.Size()];
            for(int i=0; i<lines.Length; i+=1) {
                string k = keys.Get(i);
                string v = map[k];
                // Lines are written in the same key | value form the constructor reads, in keys
                // order.
                lines[i] = k + " | " + v;
            }
            Writer.WriteLines(lines, path);
        }

        /// <summary>
        /// Removing and re-adding moves an existing key to the end of the order, so later printing
        /// and saving list it last.
        /// </summary>
        public void Set(string key, string val) {
            if(Has(key)) {
                map.Remove(key);
                keys.Remove(key);
            }
            map.Add(key,val);
            keys.Add(key);
        }

        public bool Has(string key) {
            return map.ContainsKey(key);
        }

        /// <summary>
        /// Lookups do not lower-case the key, so callers must pass lower-case keys to match loaded
        /// entries.
        /// </summary>
        public string GetStr(string key) {
            if(!Has(key))
                throw new Exception("no config for: " + key);
            return map[key];
        }

        public int GetInt(string key) {
            return int.Parse(GetStr(key));
        }

        public string[] GetStrArray(string key, char separator) {
            string[] vals = GetStr(key).Split(separator);
            for(int i=0; i<vals.Length; i+=1)
                vals[i] = vals[i].Trim();
            return vals;
        }

        public int[] GetIntArray(string key, char separator) {
            string[] vals = GetStr(key).Split(separator);
            int[] nums = new int[vals.Length];
            for(int i=0; i<vals.Length; i+=1) {
                vals[i] = vals[i].Trim();
                nums[i] = int.Parse(vals[i]);
            }
            return nums;
        }

        public string EnsureStr(string key, string[] set) {
            string value = GetStr(key);
            while(true) {
                foreach(string s in set)
                    if(value.Equals(s)) {
                        Set(key, value);
                        return value;
                    }
                Console.Write(key + ": ");
                // The loop ends only on a value that exactly matches one entry of set, case
                // included.
                value = ConsoleIn.GetStringInput();
            }
        }

        public int EnsureInt(string key) {
            string value = GetStr(key);
            while(true) {
                int num = 0;
                try {
                    num = int.Parse(value);
                    // The parsed form is stored, so 0115200 is kept as 115200. A missing or
                    // non-numeric value makes int.Parse throw, which leads to a prompt.
                    Set(key, ""+num);
                    return num;
                } catch {}
                Console.Write(key + ": ");
                value = ConsoleIn.GetStringInput();
            }
        }
    }
}
