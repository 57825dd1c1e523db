/*
 * Turns filter rules into a JSON array of trigger and action objects written with Utf8JsonWriter.
 * Rules are grouped as plain blocking, exceptions and important blocking, and are written in that
 * order. Each rule yields zero, one or two entries, depending on its anchors, domains, party and
 * type bits. Once maxRules entries are written, every remaining rule counts as skipped.
 * WriteTrigger opens each entry object and WriteAction closes it, so the two must be called as a
 * pair.
 */
namespace AdFilter;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using App.Strings;

public static class RuleConverter
{
 public const int DefaultMaxSize=150_000;
 public static ConversionResult ConvertToJson(IEnumerable<FilterRule>rules,Toggle mode,int maxRules=DefaultMaxSize)
 {
  List<FilterRule>blocking=[],exceptions=[],important=[];
  // Important exceptions stay with the exceptions; only non-exception important rules form the
  // last group, so the cap drops them first.
  foreach(FilterRule rule in rules)if(rule.IsException)exceptions.Add(rule);else if(rule.IsImportant)important.Add(rule);else blocking.Add(rule);
  int skipped=0,written=0;
  using MemoryStream stream=new();
  using(Utf8JsonWriter writer=new(stream))
  {
   writer.WriteStartArray();
   foreach(List<FilterRule>group in new[]{blocking,exceptions,important})
    foreach(FilterRule rule in group)
    {
     if(written>=maxRules){skipped++;continue;}
     // budget is the room left, so a rule that could give two entries writes only the first when
     // one slot remains, as with maxRules 3 and 2 already written; a rule giving zero entries
     // counts as skipped.
     int ruleEntries=ConvertRule(writer,rule,mode,maxRules-written);
     if(ruleEntries==0)skipped++;
     written+=ruleEntries;
    }
   writer.WriteEndArray();
  }
  return new(Encoding.UTF8.GetString(stream.ToArray()),written,skipped);
 }

 private static int ConvertRule(Utf8JsonWriter writer,FilterRule rule,Toggle mode,int budget)
 {
  // Regex rules, page-modifier-only rules and rules with both include and exclude domains are not
  // converted.
  if(rule.Regex is not null||rule.IsPageModifierOnly)return 0;
  if(rule.IncludeDomains.Length>0&&rule.ExcludeDomains.Length>0)return 0;
  string[]?ifDomains=ToDomainConditions(rule.IncludeDomains),unlessDomains=ToDomainConditions(rule.ExcludeDomains);
  // Null means some domain has a character outside a-z, 0-9, '.' and '-'.
  if(ifDomains is null||unlessDomains is null)return 0;
  string actionType=rule.IsException?StringTable.Text4034():StringTable.Text4033();
  // An Option8 exception becomes one entry whose url filter is the same string '*' translates to,
  // limited to its anchored domain; it needs a host-anchored, domain-only pattern and no domain
  // options.
  if(rule.IsException&&(rule.Types&ExportFlags.Option8)!=0)
  {
   if(!rule.IsHostAnchored||!TryParseDomainAnchor(rule.Pattern,out string?domain)||rule.IncludeDomains.Length>0||rule.ExcludeDomains.Length>0)return 0;
   WriteTrigger(writer,StringTable.Text4035(),null,null,new[]{StringTable.DomainConditionPrefix()+domain},null,null);
   WriteAction(writer,actionType);
   return 1;
  }
  string?urlFilter=ToUrlFilter(rule);
  if(urlFilter is null)return 0;
  // Party Option1 and Option2 each map to one load-type value; any other party leaves the field
  // out.
  string[]?loadType=rule.Party switch{FilterMode.Option1=>[StringTable.Text3985()],FilterMode.Option2=>[StringTable.Text3986()],_=>null};
  // Option8 is removed first, and a rule left with no other type bits gives no entry.
  ExportFlags resourceFlags=rule.Types&~ExportFlags.Option8;
  if(resourceFlags==0)return 0;
  // When the resource flags equal Option14 and the party is Option1, one trigger without resource
  // types is written.
  if(resourceFlags==ExportFlags.Option14&&rule.Party==FilterMode.Option1){WriteTrigger(writer,urlFilter,null,loadType,ifDomains,unlessDomains,null);WriteAction(writer,actionType);return 1;}
  int written=0;
  // Option7 is split off: the other bits share one trigger, while Option7 gets its own trigger
  // with a fixed resource type and load context, written only in mode Option0 and only while
  // budget remains.
  bool hasOption7=(resourceFlags&ExportFlags.Option7)!=0;
  ExportFlags otherFlags=resourceFlags&~ExportFlags.Option7;
  if(otherFlags!=0)
  {
   string[]? resourceTypes=GetResourceTypeNames(otherFlags,mode);
   if(resourceTypes!=null&&resourceTypes.Length>0&&written<budget){WriteTrigger(writer,urlFilter,resourceTypes,loadType,ifDomains,unlessDomains,null);WriteAction(writer,actionType);written++;}
  }
  if(hasOption7&&mode==Toggle.Option0&&written<budget){WriteTrigger(writer,urlFilter,[StringTable.Text3982()],loadType,ifDomains,unlessDomains,[StringTable.Text4036()]);WriteAction(writer,actionType);written++;}
  return written;
 }

 /// <summary>
 /// Opens the entry and its trigger object, writes the url filter, and adds each array only when it
 /// is non-null and non-empty; the entry object stays open for WriteAction.
 /// </summary>
 private static void WriteTrigger(Utf8JsonWriter writer,string urlFilter,string[]?resourceTypes,string[]?loadType,string[]?ifDomains,string[]?unlessDomains,string[]?loadContext)
 {
  writer.WriteStartObject();
  writer.WriteStartObject(StringTable.Text4037());
  writer.WriteString(StringTable.Text4038(),urlFilter);
  if(resourceTypes is not null&&resourceTypes.Length>0)WriteArray(writer,StringTable.Text4039(),resourceTypes);
  if(loadType is not null&&loadType.Length>0)WriteArray(writer,StringTable.Text4040(),loadType);
  if(ifDomains is not null&&ifDomains.Length>0)WriteArray(writer,StringTable.Text4041(),ifDomains);
  if(unlessDomains is not null&&unlessDomains.Length>0)WriteArray(writer,StringTable.Text4042(),unlessDomains);
  if(loadContext is not null&&loadContext.Length>0)WriteArray(writer,StringTable.Text4043(),loadContext);
  writer.WriteEndObject();
 }

 /// <summary>
 /// Writes the action object and then closes the entry object that WriteTrigger left open.
 /// </summary>
 private static void WriteAction(Utf8JsonWriter writer,string actionType)
 {
  writer.WriteStartObject(StringTable.ActionKey());
  writer.WriteString(StringTable.ActionTypeKey(),actionType);
  writer.WriteEndObject();
  writer.WriteEndObject();
 }

 private static void WriteArray(Utf8JsonWriter writer,string name,IEnumerable<string>values)
 {
  writer.WriteStartArray(name);
  foreach(string value in values)writer.WriteStringValue(value);
  writer.WriteEndArray();
 }

 /// <summary>
 /// Maps type bits to resource-type names. Mode Option0 is the extended set: it alone allows
 /// Option11 and Option12 and adds an extra name for Option6 and Option1. In the other mode,
 /// Option1 falls back to Option6's name. Duplicates are removed, and an empty result is null.
 /// </summary>
 internal static string[]?GetResourceTypeNames(ExportFlags flags,Toggle mode)
 {
  List<string>names=[];
  bool extended=mode==Toggle.Option0;
  if((flags&ExportFlags.Option2)!=0)names.Add(StringTable.Text3970());
  if((flags&ExportFlags.Option3)!=0){names.Add(StringTable.ResourceTypeText1());names.Add(StringTable.Text4044());}
  if((flags&ExportFlags.Option4)!=0)names.Add(StringTable.Text4045());
  if((flags&ExportFlags.Option10)!=0)names.Add(StringTable.Text3983());
  if((flags&ExportFlags.Option9)!=0)names.Add(StringTable.ResourceTypeText2());
  if((flags&ExportFlags.Option13)!=0)names.Add(StringTable.Text3974());
  if((flags&ExportFlags.Option6)!=0){names.Add(StringTable.Text4046());if(extended)names.Add(StringTable.ResourceTypeText3());}
  if((flags&ExportFlags.Option1)!=0)
  {
   if(extended)names.Add(StringTable.ResourceTypeText4());
   else if(!names.Contains(StringTable.Text4046()))names.Add(StringTable.Text4046());
  }
  if(extended&&(flags&ExportFlags.Option11)!=0)names.Add(StringTable.Text3984());
  if(extended&&(flags&ExportFlags.Option12)!=0)names.Add(StringTable.ResourceTypeText5());
  return names.Count>0?names.Distinct(StringComparer.Ordinal).ToArray():null;
 }

 private static string[]?ToDomainConditions(string[]domains)
 {
  if(domains.Length==0)return Array.Empty<string>();
  string[]conditions=new string[domains.Length];
  for(int index=0;index<domains.Length;index++)
  {
   string domain=domains[index];
   foreach(char ch in domain)if(ch<'a'||ch>'z'){if(ch<'0'||ch>'9')if(ch!='.'&&ch!='-')return null;}
   conditions[index]=StringTable.DomainConditionPrefix()+domain;
  }
  return conditions;
 }

 /// <summary>
 /// Strips one trailing '^' and accepts the rest only if it is non-empty, does not end in '/', and
 /// uses only a-z, 0-9, '.' and '-': ads.example^ gives ads.example, while ads.example/x^ fails.
 /// </summary>
 internal static bool TryParseDomainAnchor(string rulePattern,out string?domain)
 {
  domain=rulePattern.EndsWith('^')?rulePattern[..^1]:rulePattern;
  if(domain.Length==0||domain.EndsWith('/'))return false;
  foreach(char ch in domain)if(ch<'a'||ch>'z'){if(ch<'0'||ch>'9')if(ch!='.'&&ch!='-')return false;}
  return true;
 }

 /// <summary>
 /// Builds a regex-style url filter: an anchor prefix from the table or '^', regex metacharacters
 /// escaped, '*' and '^' replaced by table strings, and a closing '$' when right-anchored. It
 /// returns null for an empty pattern, for one made only of '*', or for any character outside '!'
 /// to '~'.
 /// </summary>
 public static string?ToUrlFilter(FilterRule rule)
 {
  string rulePattern=rule.Pattern;
  if(rulePattern.Length==0)return null;
  StringBuilder builder=new(rulePattern.Length+32);
  if(rule.IsHostAnchored)builder.Append(StringTable.Text4047());
  else if(rule.IsLeftAnchored)builder.Append('^');
  else
  {
   rulePattern=rulePattern.TrimStart('*');
   if(rulePattern.Length==0)return null;
  }
  bool isDomainOnly=rule.IsHostAnchored&&TryParseDomainAnchor(rulePattern,out string?domain);
  for(int index=0;index<rulePattern.Length;index++)
  {
   char ch=rulePattern[index];
   bool isLast=index==rulePattern.Length-1;
   switch(ch)
   {
    case '*':builder.Append(StringTable.Text4035());continue;
    // A final '^' gets its own form, with a further variant for domain-only host anchors.
    case '^':builder.Append(isLast?isDomainOnly?StringTable.Text4050():StringTable.Text4049():StringTable.Text4048());continue;
    case '$' or '(' or ')' or '+' or '.' or '?' or '[' or '\\' or ']' or '{' or '|' or '}':builder.Append('\\').Append(ch);continue;
   }
   if(ch<'!'||ch>'~')return null;
   builder.Append(ch);
  }
  if(rule.IsRightAnchored)builder.Append('$');
  return builder.ToString();
 }
}
