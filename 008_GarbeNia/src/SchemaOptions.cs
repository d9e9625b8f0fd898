/*
 * A plain holder for a list of names, two flags and a prefix.
 */
using System.Collections.Generic;

internal class SchemaOptions
{
    public List<string> Names;
    public bool Flag1;
    public bool Flag2;
    public string Prefix;
}
