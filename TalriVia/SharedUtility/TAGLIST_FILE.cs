/*
 * Wraps a file path stored in a TAGLIST so it can be told apart from other values and moved on
 * disk. GetAllFromTaglist and DeleteAllFromTaglist walk tl.Data.Values recursively. They descend
 * into each nested TAGLIST, act on each TAGLIST_FILE found and ignore all other values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalriVia.SharedUtility {
    [Serializable]
    public class TAGLIST_FILE {
        public string Contents;

        public string Directory {
            get {
                if (Contents == null)
                {
                    return null;
                }
                else
                {
                    return Path.GetDirectoryName(this.Contents);
                }
            }
        }

        public void Move(string destination) {
            // The move runs first, so Contents changes only if it succeeds; if File.Move throws,
            // Contents still names the old path.
            File.Move(Contents, destination);
            Contents = destination;
        }

        public TAGLIST_FILE(string contents) {
            this.Contents = contents;
        }

        public override string ToString() {
            return Contents;
        }

        public static void DeleteAllFromTaglist(TAGLIST tl)
        {
            foreach (object o in tl.Data.Values)
            {
                if (o is TAGLIST_FILE)
                {
                    // ToString returns the stored path, and files already missing from disk are
                    // skipped rather than raising an error.
                    if(System.IO.File.Exists(o.ToString()))
                        System.IO.File.Delete(o.ToString());
                }
                else if(o is TAGLIST)
                {
                    DeleteAllFromTaglist((TAGLIST)o);
                }
            }
        }

        public static TAGLIST_FILE[] GetAllFromTaglist(TAGLIST tl)
        {
            List<TAGLIST_FILE> ret = new List<TAGLIST_FILE>();
            foreach (object o in tl.Data.Values)
            {
                if (o is TAGLIST_FILE)
                {
                    ret.Add((TAGLIST_FILE)o);
                }
                else if (o is TAGLIST)
                {
                    // Files from a nested list are inserted where that list appears in
                    // Data.Values.
                    ret.AddRange(GetAllFromTaglist((TAGLIST)o));
                }
            }

            return ret.ToArray();
        }
    }
}
