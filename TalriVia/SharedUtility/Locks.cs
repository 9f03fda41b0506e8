using System.Threading;

namespace TalriVia.SharedUtility
{
	/// <summary>
	/// The lock calls behind ReadLock, ReadOnlyLock and WriteLock: a read lock may later be
	/// upgraded to a write lock, a read-only lock may not.
	/// </summary>
	public static class Locks
	{
		public static void GetReadLock(ReaderWriterLockSlim locks) { locks.EnterUpgradeableReadLock(); }
		public static void ReleaseReadLock(ReaderWriterLockSlim locks) { locks.ExitUpgradeableReadLock(); }
		public static void GetReadOnlyLock(ReaderWriterLockSlim locks) { locks.EnterReadLock(); }
		public static void ReleaseReadOnlyLock(ReaderWriterLockSlim locks) { locks.ExitReadLock(); }
		public static void GetWriteLock(ReaderWriterLockSlim locks) { locks.EnterWriteLock(); }
		public static void ReleaseWriteLock(ReaderWriterLockSlim locks) { locks.ExitWriteLock(); }
	}
}
