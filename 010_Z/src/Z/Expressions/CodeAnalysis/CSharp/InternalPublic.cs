/*
 * Exposes the tokenizer's keyword table through a public static property and adds two helpers that
 * view a value's memory as another element type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Xml.XPath;
using Z.Expressions;

#region Dependences

namespace Z.Expressions.CodeAnalysis.CSharp {
  /// <summary>
  /// Gives access to the table that maps keywords and symbols to syntax kinds.
  /// </summary>
  public class InternalPublic {
    public static Dictionary<string, SyntaxKind> Tokens {
      // The getter returns the live dictionary, so edits through it or a new value from the setter
      // change what SourceTokenizer.KeywordKinds holds for every caller.
      get {
        return SourceTokenizer.KeywordKinds;
      }
      set {
        SourceTokenizer.KeywordKinds = value;
      }
    }
  }
}

internal sealed class UnsafeMemory {
  /// <summary>
  /// The caller must keep length T1 elements within the storage of value, since the span is built
  /// directly over it.
  /// </summary>
  internal static ReadOnlySpan<T1> ReinterpretReadOnlySpan<T0, T1>(in T0 value, int length) {
    return System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan<T1>(in Unsafe.As<T0, T1>(ref Unsafe.AsRef<T0>(in value)), length);
  }
  internal static ref T1 OffsetRef<T0, T1>(ref T0 value, int offset) {
    return ref Unsafe.Add<T1>(ref Unsafe.As<T0, T1>(ref value), offset);
  }
}
#endregion

#pragma warning restore
