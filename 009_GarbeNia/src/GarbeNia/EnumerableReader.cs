using System;
using System.Collections.Generic;

namespace GarbeNia
{
    /// <summary>
    /// A class that holds the result of an object list.
    /// </summary>
    /// <typeparam name="T">
    /// Generic type parameter.
    /// </typeparam>
    internal class EnumerableReader <T> : AccessorIterator, IBulkReader<T>, DataSource2, IDisposable
    {
        /// <summary>
        /// The enumerator.
        /// </summary>
        internal IEnumerator <T> Enumerator2;

        /// <summary>
        /// Set only by DataRowListReader; the constructors here never fill it.
        /// </summary>
        internal System.Collections.Generic.IEnumerable <T> SourceEnumerable;

        /// <summary>
        /// Null for the enumerable and enumerator constructors, so SetValue and the list path of
        /// MoveNext, MoveLast and MoveAt need a list-backed instance.
        /// </summary>
        internal IList <T> SourceList;

        /// <summary>
        /// Initializes a new instance of the EnumerableReader{T} class.
        /// </summary>
        internal EnumerableReader()
        {

        }

        /// <summary>
        /// Initializes a new instance of the EnumerableReader{T} class.
        /// </summary>
        /// <param name="list">
        /// The list.
        /// </param>
        public EnumerableReader(IList <T> list) 
        {
            // Only the list constructor knows the row count up front, so only it sets TotalCount
            // and HasItems and clears ElementsPending.
            base.SourceObject = list;
            this.SourceList = list;
            this.ElementsPending = false;
            this.TotalCount = list.Count;
            this.HasItems = list.Count > 0;
        }

        /// <summary>
        /// Initializes a new instance of the EnumerableReader{T} class.
        /// </summary>
        /// <param name="enumerable">
        /// The enumerable.
        /// </param>
        public EnumerableReader(IEnumerable <T> enumerable) {
            base.SourceObject = enumerable;
            // The count of a plain sequence is unknown until it is walked, so TotalCount is left
            // unset and ElementsPending stays true.
            this.ElementsPending = true;
            this.Enumerator2 = enumerable.GetEnumerator();
        }

        /// <summary>
        /// Initializes a new instance of the EnumerableReader{T} class.
        /// </summary>
        /// <param name="enumerator">
        /// The enumerator.
        /// </param>
        public EnumerableReader(IEnumerator <T> enumerator) {
            // The caller's enumerator is used in place, so rows it has already yielded are not
            // seen again, and Dispose disposes it.
            base.SourceObject = enumerator;
            this.Enumerator2 = enumerator;
            this.ElementsPending = true;
        }
        #region Set Value

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="position">
        /// The position.
        /// </param>
        /// <param name="accessor">
        /// The accessor.
        /// </param>
        /// <param name="value">
        /// The value.
        /// </param>
        public virtual void SetValue(int position, Accessor accessor, object value) {
            // Writes by index into SourceList, so this throws unless the reader was built from a
            // list.
            T item = this.SourceList[position];
            accessor.SetValue(item, value);
        }

        #endregion

        #region Move Methods

        /// <summary>
        /// Moves to the next item.
        /// </summary>
        /// <returns>
        /// True if the methods success, otherwise false.
        /// </returns>
        public override bool MoveNext() {
            // After a reset, the first MoveNext reports the row already held in Current instead of
            // advancing, so that row is not skipped.
            if (this.ResetPending) {
                this.ResetPending = false;
                return this.Current != null;
            }

            // Cancellation is checked only when the position is a multiple of 1000, such as 0,
            // 1000 or 2000, so one check covers each block of rows.
            if (this.CurrentPosition % 1000 == 0) {
                this.CancellationToken.ThrowIfCancellationRequested();
            }

            // Any instance holding an enumerator walks it, even if SourceList is also set.
            if (this.Enumerator2 != null) {
                bool moved = this.Enumerator2.MoveNext();
                if (moved) {
                    this.Current = this.Enumerator2.Current;
                    // On this path the position is counted after a successful move; a failed move
                    // leaves position and Current unchanged.
                    this.CurrentPosition++;
                }
                return moved;
            }

            // The list path advances by index and stops at the last one. With TotalCount 3,
            // position 1 moves to 2, and position 2 returns false.
            if (this.CurrentPosition + 1 < this.TotalCount) {
                this.CurrentPosition++;
                this.Current = this.SourceList[this.CurrentPosition];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves to the previous item.
        /// </summary>
        /// <returns>
        /// True if the methods success, otherwise false.
        /// </returns>
        public override bool MoveLast() {
            // Stepping back needs index access, so any instance holding an enumerator refuses.
            if (this.Enumerator2 != null) {
                throw new Exception("MoveLast require a not null enumerator. " + ExceptionMessage.GeneralException);
            }

            // Stops at index 0 and returns false there, leaving Current on the first row.
            if (this.CurrentPosition > 0) {
                this.CurrentPosition--;
                this.Current = this.SourceList[this.CurrentPosition];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves to the specified position.
        /// </summary>
        /// <param name="position">
        /// The position.
        /// </param>
        /// <returns>
        /// True if the methods success, otherwise false.
        /// </returns>
        public override bool MoveAt(int position) {
            if (this.Enumerator2 != null) {
                throw new Exception("MoveAt require a not null enumerator. " + ExceptionMessage.GeneralException);
            }

            // Out-of-range positions return false and leave the current row unchanged.
            if (position >= 0 && position < this.TotalCount) {
                this.CurrentPosition = position;
                this.Current = this.SourceList[this.CurrentPosition];
                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Releases the enumerator and the list.
        /// </summary>
        public override void Dispose() {
            // Nulling the fields lets Dispose run more than once without touching a disposed
            // enumerator.
            this.Enumerator2?.Dispose();
            this.Enumerator2 = null;
            this.SourceList = null;
        }
    }
}
