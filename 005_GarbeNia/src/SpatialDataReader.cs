/*
 * Reads each value through the source cursor and converts two kinds before returning it.
 * NetTopologySuite geometry objects, recognized by the namespace in their type name, are
 * serialized by SqlServerBytesConverter using the accessor's geography flag. Then any SqlBytes
 * value, including one produced by that step, is replaced by its buffer byte array when it has
 * one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;


internal class SpatialDataReader : AccessorDataReaderBase
{
    public SpatialDataReader(AccessorIteratorBase source)
        : base(source)
    {

    }

    public SpatialDataReader(AccessorIteratorBase source, IEnumerable<IAccessor> accessors)
        : base(source, accessors)
    {

    }

    public override object GetValue(int i)
    {
        object value = this.Source.GetValue(this.Accessors[i]);

        if (value != null)
        {
            if (value.GetType().FullName.StartsWith("NetTopologySuite.Geometries."))
            {
                value = SqlServerBytesConverter.SerializeGeometry(value, this.Accessors[i].IsGeography);
            }
        }

        if (value != null)
        {
            SqlBytes bytes = value as SqlBytes;

            if (bytes != null)
            {
                if (bytes.Buffer != null)
                {
                    value = bytes.Buffer;
                }
            }
        }

        return value;
    }
}
