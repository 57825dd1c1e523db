/*
 * Pairs a match decision with the rule that produced it: Option1 means blocked, Option2 means
 * allowed, and NoMatch carries Option0 with no rule. Equality and hashing use both members, and
 * ToString builds a record-style text from string-table pieces.
 */
namespace AdFilter;

using System;
using System.Collections.Generic;
using System.Text;
using App.Strings;

public readonly struct FilterMatch:IEquatable<FilterMatch>{
 public FilterMatch(ScaleMode decision,FilterRule?filter){Decision=decision;Filter=filter;}
 public ScaleMode Decision{get;init;}
 public FilterRule?Filter{get;init;}
 public bool IsBlocked=>Decision==ScaleMode.Option1;
 public bool IsAllowed=>Decision==ScaleMode.Option2;
 public override string ToString()
 {
  StringBuilder builder=new();
  builder.Append(StringTable.Text4025());
  builder.Append(StringTable.StringEntry13());
  if(this.AppendMembers(builder))builder.Append(' ');
  builder.Append('}');
  return builder.ToString();
 }

 /// <summary>
 /// Always returns true, so ToString puts a space before the closing brace.
 /// </summary>
 private bool AppendMembers(StringBuilder builder)
 {
  builder.Append(StringTable.Text4026());builder.Append(Decision.ToString());builder.Append(StringTable.Text4027());builder.Append(Filter);builder.Append(StringTable.Text4028());builder.Append(IsBlocked.ToString());builder.Append(StringTable.Text4029());builder.Append(IsAllowed.ToString());
  return true;
 }

 public static bool operator !=(FilterMatch left,FilterMatch right)=>!(left==right);
 public static bool operator ==(FilterMatch left,FilterMatch right)=>left.Equals(right);
 public override int GetHashCode()=>HashCode.Combine(Decision,Filter);
 public override bool Equals(object?obj)=>obj is FilterMatch other&&Equals(other);
 public bool Equals(FilterMatch other)=>EqualityComparer<ScaleMode>.Default.Equals(Decision,other.Decision)&&EqualityComparer<FilterRule?>.Default.Equals(Filter,other.Filter);

 /// <summary>
 /// Supports positional deconstruction into decision and rule.
 /// </summary>
 public void Deconstruct(out ScaleMode decision,out FilterRule?filter)
 {
  decision=Decision;
  filter=Filter;
 }

 /// <summary>
 /// Returned by FilterIndex2.MatchRequest when the scheme is not handled or no blocking rule
 /// matches.
 /// </summary>
 public static readonly FilterMatch NoMatch=new(ScaleMode.Option0,null);
}
