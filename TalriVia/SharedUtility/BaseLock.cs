/*
 * Abstract disposable base that keeps a caller-supplied ReaderWriterLockSlim, leaving Dispose to
 * each subclass.
 */
namespace TalriVia.SharedUtility {
    using System;
    using System.Threading;

    /// <summary>
    /// BaseLock
    /// </summary>
    public abstract class BaseLock : IDisposable {
        /// <summary>
        /// Holds the instance passed to the constructor, which creates no lock of its own.
        /// </summary>
        protected ReaderWriterLockSlim      _Locks = null;

        /// <summary>
        /// Dispose 
        /// </summary>
        public abstract void Dispose();

        /// <summary>
        /// Construct
        /// </summary>
        public BaseLock(ReaderWriterLockSlim locks) {
            _Locks = locks;
        }
    }
}
