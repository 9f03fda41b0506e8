/*
 * Defines the contract a database class implements: open, read, write, delete, compress and close
 * are abstract, while the index-table operations are virtual and throw ApplicationException unless
 * a subclass overrides them. It also holds the name of the key column and a settable change
 * counter. A helper flattens a tag list into strings by column, and a nested comparer orders
 * record ids by a field of the records they name in a MemoryDB.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace TalriVia.SharedUtility
{
	/// <summary>
	///		Methods for implementing an in-memory database for fast access to persisted data
	/// </summary>
    [Serializable]
    public abstract class VirtualDB : MarshalByRefObject
    {
        /// <summary>
        /// CSVDB requires the first given column to equal this name.
        /// </summary>
        public string ID = "ID";

        //		Change count is incremented each time a write operation occurs to the DB.
        //		Index tables (Sorted lists) save this change count to see if they need to re-cache
        //		the index.
        private long changeCount;
        public abstract int RecordCount { get; }
        public abstract long FileSize { get; }
        public abstract void Open(string fileName, string[] columns, int cacheSize);
        public abstract long WriteRecord(TAGLIST record);

        public abstract TAGLIST ReadRecord(long recordId);
        public abstract string[] ReadRecord(long recordId, string[] fields);

        public abstract void DeleteRecord(long recordId);
        public abstract void Compress();
        public abstract void Close();

        /// <summary>
        /// Returns one string per requested column, in the requested order, using the value's
        /// ToString text and an empty string for a missing key.
        /// </summary>
        protected string[] filter(TAGLIST thisRecord, string[] columns)
        {
            string[] myResult = new string[columns.Length];
            for (int x = 0; x < columns.Length; x++)
            {
                if (thisRecord.ContainsKey(columns[x]))
                {
                    myResult[x] = thisRecord[columns[x]].ToString();
                }
                else
                {
                    myResult[x] = string.Empty;
                }
            }
            return myResult;
        }

        public virtual long OpenIndexTable(string sortField, ref long changeCount, ref int recordCount)
        {
            throw new ApplicationException("Not Implemented");
        }
        public virtual void UpdateIndexTable(long tableId, ref int recordCount)
        {
            throw new ApplicationException("Not Implemented");
        }
        public virtual TAGLIST ReadRecord(long tableId, int recordIndex)
        {
            throw new ApplicationException("Not Implemented");
        }
        public virtual string[] ReadRecord(long tableId, int recordIndex, string[] columnList)
        {
            throw new ApplicationException("Not Implemented");
        }
        public virtual void DeleteRecord(long tableId, int recordIndex)
        {
            throw new ApplicationException("Not Implemented");
        }
        public virtual void CloseIndexTable(long tableId)
        {
            throw new ApplicationException("Not Implemented");
        }



        public virtual long ChangeCount
        {
            get { return changeCount; }
            set { changeCount = value; }
        }

        public enum FieldType
        {
            Int32,
            Int64,
            String
        }

        /// <summary>
        /// Orders record ids by a field read from the database, with the sort key's extension
        /// choosing how values compare. Example: Age.Int32 has extension .Int32, so values are read
        /// as int under the key Age.Int32 itself, while Name compares as strings.
        /// </summary>
        protected class IComparerTagList<T> : IComparer<long>
        {
            private FieldType compareType;
            private string compareColumn;
            private MemoryDB thisDB;

            public IComparerTagList(MemoryDB myDB, string sort)
            {
                thisDB = myDB;
                switch (Path.GetExtension(sort))
                {
                    case ".Int32":
                        compareType = FieldType.Int32;
                        break;
                    case ".Int64":
                        compareType = FieldType.Int64;
                        break;
                    default:
                        compareType = FieldType.String;
                        break;
                }
                compareColumn = sort;
            }

            /// <summary>
            /// Missing values count as 0 or an empty string; strings use String.CompareTo, which
            /// compares by the current culture.
            /// </summary>
            public int Compare(TAGLIST x, TAGLIST y)
            {
                switch (compareType)
                {
                    case FieldType.Int32:
                        return x.GetProperty<int>(compareColumn, 0).CompareTo(y.GetProperty<int>(compareColumn, 0));
                    case FieldType.Int64:
                        return x.GetProperty<long>(compareColumn, 0).CompareTo(y.GetProperty<long>(compareColumn, 0));
                    default:
                        return x.GetProperty<string>(compareColumn, "").CompareTo(y.GetProperty<string>(compareColumn, "")); ;
                }
            }

            /// <summary>
            /// Reads both records from the database on every comparison.
            /// </summary>
            public int Compare(long k1, long k2)
            {
                return Compare(thisDB.ReadRecord(k1), thisDB.ReadRecord(k2));
            }

            /// <summary>
            /// Binary search that returns the index of an equal entry when it meets one, otherwise
            /// the first index whose entry is greater, and 0 for an empty list. Example: for 1, 3,
            /// 5 and the new value 4, middle 1 moves low to 2, middle 2 moves high to 1, and 2 is
            /// returned.
            /// </summary>
            private int findInsertIndex(List<TAGLIST> theList, TAGLIST newValue)
            {
                int high, low, middle, compResult;

                low = 0;
                high = theList.Count - 1;
                middle = (low + high) / 2;
                while (low <= high)
                {
                    compResult = this.Compare(theList[middle], newValue);
                    if (compResult < 0)
                        low = middle + 1;
                    else
                        if (compResult > 0)
                        high = middle - 1;
                    else
                        return middle;

                    middle = (low + high) / 2;
                }
                if (low <= high)
                {
                    return middle;
                }
                else
                {
                    return low;
                }
            }

            /// <summary>
            /// Keeps theList sorted if it already is; when an equal entry is found, the new one
            /// goes in front of it.
            /// </summary>
            public void SortedInsert(List<TAGLIST> theList, TAGLIST newEntry)
            {
                theList.Insert(findInsertIndex(theList, newEntry), newEntry);
            }
        }
    }
}
