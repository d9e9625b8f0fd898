/*
 * Adapts any IDataReader to the DbDataReader base class by forwarding members to the wrapped
 * reader, so code that needs a DbDataReader can consume it. Reads, result-set moves and closing
 * all act on OriginalReader. Disposing the wrapper also disposes the wrapped reader, so the
 * wrapper owns it. HasRows and GetEnumerator throw NotSupportedException.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;

namespace Z
{
    public class CustomDbDataReader : DbDataReader
    {
        public CustomDbDataReader(IDataReader reader)
        {
            OriginalReader = reader;
        }

        /// <summary>
        /// Public and writable, so assigning another reader redirects every later call; the wrapper
        /// keeps no state of its own.
        /// </summary>
        public IDataReader OriginalReader;

        /// <summary>
        /// The indexers return whatever the wrapped reader returns, including its DBNull values and
        /// its behavior for an unknown name.
        /// </summary>
        public override object this[int ordinal] => OriginalReader[ordinal];
        public override object this[string name] => OriginalReader[name];

        public override int Depth => OriginalReader.Depth;

        public override int FieldCount => OriginalReader.FieldCount;

        /// <summary>
        /// IDataReader has no HasRows member to forward to, so this getter throws
        /// NotSupportedException; call Read and check its result instead.
        /// </summary>
        public override bool HasRows => throw new NotSupportedException();

        public override bool IsClosed => OriginalReader.IsClosed;

        public override int RecordsAffected => OriginalReader.RecordsAffected;

        public override bool GetBoolean(int ordinal)
        {
            return OriginalReader.GetBoolean(ordinal);
        }

        public override byte GetByte(int ordinal)
        {
            return OriginalReader.GetByte(ordinal);
        }

        /// <summary>
        /// Offsets and length pass through unchanged; the wrapped reader decides how many bytes are
        /// copied and returns that count.
        /// </summary>
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return OriginalReader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override char GetChar(int ordinal)
        {
            return OriginalReader.GetChar(ordinal);
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            return OriginalReader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override string GetDataTypeName(int ordinal)
        {
            return OriginalReader.GetDataTypeName(ordinal);
        }

        public override DateTime GetDateTime(int ordinal)
        {
            return OriginalReader.GetDateTime(ordinal);
        }

        public override decimal GetDecimal(int ordinal)
        {
            return OriginalReader.GetDecimal(ordinal);
        }

        public override double GetDouble(int ordinal)
        {
            return OriginalReader.GetDouble(ordinal);
        }

        /// <summary>
        /// Enumerating the reader, for example with foreach, throws NotSupportedException; loop
        /// with Read instead.
        /// </summary>
        public override IEnumerator GetEnumerator()
        {
            throw new NotSupportedException();
        }

        public override Type GetFieldType(int ordinal)
        {
            return OriginalReader.GetFieldType(ordinal);
        }

        public override float GetFloat(int ordinal)
        {
            return OriginalReader.GetFloat(ordinal);
        }

        public override Guid GetGuid(int ordinal)
        {
            return OriginalReader.GetGuid(ordinal);
        }

        public override short GetInt16(int ordinal)
        {
            return OriginalReader.GetInt16(ordinal);
        }

        public override int GetInt32(int ordinal)
        {
            return OriginalReader.GetInt32(ordinal);
        }

        public override long GetInt64(int ordinal)
        {
            return OriginalReader.GetInt64(ordinal);
        }

        public override string GetName(int ordinal)
        {
            return OriginalReader.GetName(ordinal);
        }

        public override int GetOrdinal(string name)
        {
            return OriginalReader.GetOrdinal(name);
        }

        public override string GetString(int ordinal)
        {
            return OriginalReader.GetString(ordinal);
        }

        public override object GetValue(int ordinal)
        {
            return OriginalReader.GetValue(ordinal);
        }

        /// <summary>
        /// Fills the caller's array from the current record and returns the wrapped reader's count
        /// of values copied.
        /// </summary>
        public override int GetValues(object[] values)
        {
            return OriginalReader.GetValues(values);
        }

        public override bool IsDBNull(int ordinal)
        {
            return OriginalReader.IsDBNull(ordinal);
        }

        /// <summary>
        /// The move to the next result set happens on the wrapped reader, so FieldCount and GetName
        /// describe the new set afterwards.
        /// </summary>
        public override bool NextResult()
        {
            return OriginalReader.NextResult();
        }

        public override bool Read()
        {
            return OriginalReader.Read();
        }

        public override void Close()
        {
            OriginalReader.Close();
        }

        /// <summary>
        /// With disposing true, the base cleanup runs first and then the wrapped reader is
        /// disposed; with false, as from a finalizer, the wrapped reader is left alone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                OriginalReader.Dispose();
            }
        }
    }
}
