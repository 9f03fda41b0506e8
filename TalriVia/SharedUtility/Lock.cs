/*
 * Each class here takes its lock on the given ReaderWriterLockSlim through the matching Locks get
 * call in its constructor and gives it back with the matching release in Dispose. A using block
 * therefore holds read, read-only or write access for exactly its own scope.
 */
using System.Threading;

namespace TalriVia.SharedUtility
{
    public class ReadLock : BaseLock
    {
        public ReadLock(ReaderWriterLockSlim locks) : base(locks)
        {
            Locks.GetReadLock(_Locks);
        }

        public override void Dispose()
        {
            Locks.ReleaseReadLock(_Locks);
        }
    }

    public class ReadOnlyLock : BaseLock
    {
        public ReadOnlyLock(ReaderWriterLockSlim locks) : base(locks)
        {
            Locks.GetReadOnlyLock(_Locks);
        }

        public override void Dispose()
        {
            Locks.ReleaseReadOnlyLock(_Locks);
        }
    }

    public class WriteLock : BaseLock
    {
        public WriteLock(ReaderWriterLockSlim locks) : base(locks)
        {
            Locks.GetWriteLock(_Locks);
        }

        public override void Dispose()
        {
            Locks.ReleaseWriteLock(_Locks);
        }
    }
}
