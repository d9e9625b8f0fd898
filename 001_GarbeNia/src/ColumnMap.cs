using Microsoft.CSharp;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text.Json;

/// <summary>
/// Turns a member path into one mapping node per dot-separated segment. For example, "A.B.C" gives
/// three nodes: A, B and C.
/// </summary>
internal class ColumnMap{ 
    internal System.Collections.Generic.List<MappingNode>NodeItems; 
    internal System.Collections.Generic.List<MappingJoin>JoinItems; 
    public ColumnMap(System.Type type,string name) 
    {
        NodeItems=new System.Collections.Generic.List<MappingNode>(); 
        // For ExpandoObject, a name is kept as a single dictionary key when the manager flag
        // forces it, or when the name holds both a dot and a space. Such a name is treated as a
        // literal key rather than a path.
        if(type==typeof(System.Dynamic.ExpandoObject)) 
        { 
            if(GarbeNia.BulkOperationManager.ForceExpandoAsDictionaryEntryName||(name.Contains(".")&&name.Contains(" "))) 
            { 
                NodeItems.Add(new MappingNode(){NameText=name,KindCode=SegmentKind.Dictionary}); 
                return;
            } 
        } 
        // An empty name still yields one node with an empty name, and consecutive dots yield empty
        // segments. Every segment, including the first, is marked as a dictionary segment.
        string[]parts=name.Split('.'); 
        for(int index=0;index<parts.Length;index++) 
        {
            string part=parts[index]; 
            NodeItems.Add(new MappingNode(){NameText=part,KindCode=SegmentKind.Dictionary}); 
        } 
    } 
    public System.Collections.Generic.List<MappingNode>Nodes 
    { 
        get 
        { 
            return NodeItems; 
        } 
        set 
        { 
            NodeItems=value; 
        } 
    } 
    public System.Collections.Generic.List<MappingJoin>Joins 
    { 
        get 
        { 
            return JoinItems; 
        } 
        set 
        { 
            JoinItems=value; 
        } 
    }
} 
internal class MappingNode 
{ 
    internal System.Collections.Generic.List<string>AliasItems; 
    internal System.Collections.Generic.List<MappingNode>ChildItems; 
    internal System.Collections.Generic.List<MappingJoin>LinkItems; 
    internal string NameText; 
    internal System.Collections.Generic.List<FlowCodes>FieldItems; 
    internal SegmentKind KindCode;
    public System.Collections.Generic.List<string>Aliases 
    { 
        get 
        { 
            return AliasItems; 
        } 
        set 
        { 
            AliasItems=value; 
        } 
    } 
    public System.Collections.Generic.List<MappingNode>Children 
    { 
        get 
        { 
            return ChildItems; 
        } 
        set 
        { 
            ChildItems=value; 
        } 
    } 
    public System.Collections.Generic.List<MappingJoin>Links 
    { 
        get 
        { 
            return LinkItems; 
        } 
        set 
        { 
            LinkItems=value; 
        } 
    } 
    public string Name
    {
        get 
        { 
            return NameText; 
        } 
        set 
        { 
            NameText=value; 
        } 
    } 
    public System.Collections.Generic.List<FlowCodes>Fields 
    { 
        get 
        { 
            return FieldItems; 
        } 
        set 
        { 
            FieldItems=value; 
        } 
    } 
    public SegmentKind Kind 
    { 
        get 
        { 
            return KindCode; 
        } 
        set 
        { 
            KindCode=value; 
        } 
    } 
}
