/*
 * Indexes filter rules so a request URL can be judged blocked, allowed or unmatched, and so a
 * page's hiding flags can be collected. The constructor files each rule into blocking or exception
 * storage under one keyword taken from its pattern, or into a no-keyword list, and writes that
 * keyword back to the rule's Keyword property. At lookup time the URL is lowercased and split into
 * tokens. Only the buckets whose keyword equals one of those tokens are scanned, and then the
 * no-keyword list.
 */
namespace AdFilter;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using App.Strings;

public sealed class FilterIndex2{
 private static readonly Regex keywordRegex=new(StringTable.Text4032(),RegexOptions.Compiled|RegexOptions.CultureInvariant);
 private readonly int count;
 private readonly Dictionary<string,List<FilterRule>>blockingByKeyword=new(StringComparer.Ordinal);
 private readonly List<FilterRule>blockingWithoutKeyword=new();
 private readonly Dictionary<string,List<FilterRule>>exceptionsByKeyword=new(StringComparer.Ordinal);
 private readonly List<FilterRule>exceptionsWithoutKeyword=new();

 public FilterIndex2(IEnumerable<FilterRule>rules)
 {
  // Running size of each keyword bucket; SelectKeyword reads it so later rules prefer keywords
  // that hold fewer rules so far, which keeps buckets short.
  Dictionary<string,int>keywordCounts=new(StringComparer.Ordinal);
  foreach(FilterRule rule in rules)
  {
   string?keyword=SelectKeyword(rule,keywordCounts);
   rule.Keyword=keyword;
   // Count includes every indexed rule, whether or not it got a keyword.
   int currentCount=Count;
   count=currentCount+1;
   // Exceptions and blocking rules are stored apart so MatchRequest can search them in separate
   // passes.
   Dictionary<string,List<FilterRule>>byKeyword=rule.IsException?exceptionsByKeyword:blockingByKeyword;
   List<FilterRule>withoutKeyword=rule.IsException?exceptionsWithoutKeyword:blockingWithoutKeyword;
   if(keyword is null){withoutKeyword.Add(rule);continue;}
   if(!byKeyword.TryGetValue(keyword,out List<FilterRule>?bucket)){bucket=new();byKeyword[keyword]=bucket;}
   bucket.Add(rule);
   // Only bucketed rules update the counts, so no-keyword rules never affect keyword choice.
   keywordCounts[keyword]=keywordCounts.GetValueOrDefault(keyword)+1;
  }
 }

 public int Count=>count;

 public FilterMatch MatchRequest(Uri requestUri,string?documentHost,ExportFlags type)
 {
  // Only absolute URLs with http, https or two further schemes from the string table are matched;
  // any other URL gets NoMatch.
  if(!requestUri.IsAbsoluteUri||requestUri.Scheme!=Uri.UriSchemeHttp&&requestUri.Scheme!=Uri.UriSchemeHttps&&requestUri.Scheme!=StringTable.Text4030()&&requestUri.Scheme!=StringTable.Text4031())return FilterMatch.NoMatch;
  string url=requestUri.AbsoluteUri.ToLowerInvariant(),requestHost=DomainHelpers.NormalizeDomain(requestUri.Host)??string.Empty;
  string?pageHost=DomainHelpers.NormalizeDomain(documentHost);
  // Third-party status stays null when no page host is known, and AppliesTo then rejects every
  // rule limited to first or third party.
  bool?isThirdParty=pageHost is null?null:DomainHelpers.AreDifferentSites(requestHost,pageHost);
  FindHostBounds(url,out int hostStart,out int hostEnd);
  List<string>tokens=ExtractTokens(url);
  // A blocking hit comes first, and an important one decides at once; otherwise an exception turns
  // the result to allowed unless some important blocking rule also matches, which the third,
  // important-only search checks.
  FilterRule?blocking=FindMatch(blockingByKeyword,blockingWithoutKeyword,tokens,url,hostStart,hostEnd,type,isThirdParty,pageHost,false);
  if(blocking==null)return FilterMatch.NoMatch;
  if(blocking.IsImportant)return new(ScaleMode.Option1,blocking);
  FilterRule?exception=FindMatch(exceptionsByKeyword,exceptionsWithoutKeyword,tokens,url,hostStart,hostEnd,type,isThirdParty,pageHost,false);
  if(exception==null)return new(ScaleMode.Option1,blocking);
  FilterRule?important=FindMatch(blockingByKeyword,blockingWithoutKeyword,tokens,url,hostStart,hostEnd,type,isThirdParty,pageHost,true);
  return important!=null?new FilterMatch(ScaleMode.Option1,important):new FilterMatch(ScaleMode.Option2,exception);
 }

 public OutputFlags GetHidingFlags(Uri pageUri)
 {
  if(!pageUri.IsAbsoluteUri||pageUri.Scheme!=Uri.UriSchemeHttp&&pageUri.Scheme!=Uri.UriSchemeHttps)return OutputFlags.Option0;
  string url=pageUri.AbsoluteUri.ToLowerInvariant(),pageHost=DomainHelpers.NormalizeDomain(pageUri.Host);
  FindHostBounds(url,out int hostStart,out int hostEnd);
  OutputFlags flags=OutputFlags.Option0;
  // Hiding flags come only from exception rules, and the flags of every matching rule are ORed
  // together.
  foreach(string token in ExtractTokens(url))if(exceptionsByKeyword.TryGetValue(token,out List<FilterRule>?bucket))flags|=CollectHidingFlags(bucket,url,hostStart,hostEnd,pageHost);
  flags|=CollectHidingFlags(exceptionsWithoutKeyword,url,hostStart,hostEnd,pageHost);
  return flags;
 }

 private static OutputFlags CollectHidingFlags(List<FilterRule>rules,string url,int hostStart,int hostEnd,string pageHost)
 {
  OutputFlags flags=OutputFlags.Option0;
  // A rule needs the Option8 type bit and is checked as first-party, with isThirdParty false,
  // against the page host.
  foreach(FilterRule rule in rules)if((rule.Types&ExportFlags.Option8)!=0&&rule.AppliesTo(ExportFlags.Option8,false,pageHost)&&rule.Matches(url,hostStart,hostEnd))
  {
   if(rule.IsElemHide)flags|=OutputFlags.Option2;
   if(rule.IsGenericHide)flags|=OutputFlags.Option3;
   if(rule.IsGenericBlock)flags|=OutputFlags.Option4;
   // Option1 is set by any matching rule that is not page-modifier-only.
   if(!rule.IsPageModifierOnly)flags|=OutputFlags.Option1;
  }
  return flags;
 }

 private static FilterRule?FindMatch(Dictionary<string,List<FilterRule>>byKeyword,List<FilterRule>withoutKeyword,List<string>tokens,string url,int hostStart,int hostEnd,ExportFlags type,bool?isThirdParty,string pageHost,bool importantOnly)
 {
  // Buckets are searched in token order and then the no-keyword list; the first passing rule is
  // returned, so list order decides which rule is reported.
  foreach(string token in tokens)if(byKeyword.TryGetValue(token,out List<FilterRule>?bucket)){FilterRule?match=FindMatchInList(bucket,url,hostStart,hostEnd,type,isThirdParty,pageHost,importantOnly);if(match!=null)return match;}
  return FindMatchInList(withoutKeyword,url,hostStart,hostEnd,type,isThirdParty,pageHost,importantOnly);
 }

 private static FilterRule?FindMatchInList(List<FilterRule>rules,string url,int hostStart,int hostEnd,ExportFlags type,bool?isThirdParty,string pageHost,bool importantOnly)
 {
  foreach(FilterRule rule in rules)if((!importantOnly||rule.IsImportant)&&!rule.IsPageModifierOnly&&rule.AppliesTo(type,isThirdParty,pageHost)&&rule.Matches(url,hostStart,hostEnd))return rule;
  return null;
 }

 internal static List<string>ExtractTokens(string url)
 {
  List<string>tokens=new(24);
  int tokenStart=-1;
  for(int index=0;index<=url.Length;index++)
  {
   if(index<url.Length&&IsTokenChar(url[index])){if(tokenStart<0)tokenStart=index;continue;}
   if(tokenStart<0)continue;
   if(index-tokenStart>=3)tokens.Add(url.Substring(tokenStart,index-tokenStart));
   tokenStart=-1;
  }
  return tokens;
 }

 private static bool IsTokenChar(char ch)
 {
  return ch>='a'&&ch<='z'||ch>='0'&&ch<='9'||ch=='%';
 }

 /// <summary>
 /// hostStart is three characters past the first scheme separator, or 0 if there is none; hostEnd
 /// is the first '/', '?' or '#' after hostStart, or the string length.
 /// </summary>
 internal static void FindHostBounds(string url,out int hostStart,out int hostEnd)
 {
  int separatorIndex=url.IndexOf(StringTable.SchemeSeparator(),StringComparison.Ordinal);
  hostStart=separatorIndex<0?0:separatorIndex+3;
  hostEnd=url.Length;
  for(int index=hostStart;index<url.Length;index++)
  {
   char ch=url[index];
   if(ch is '/' or '?' or '#'){hostEnd=index;return;}
  }
 }

 /// <summary>
 /// Regex rules get no keyword. Anchor markers from the string table are placed around the pattern
 /// before keywordRegex runs, and each match loses its first character. The candidate with the
 /// smallest current bucket wins and a tie goes to the longer one, so with counts ads=5 and
 /// banner=0 the result is banner. The result is null when nothing matches.
 /// </summary>
 private static string?SelectKeyword(FilterRule rule,Dictionary<string,int>keywordCounts)
 {
  if(rule.Regex is not null)return null;
  string source=(rule.IsHostAnchored?StringTable.Text3968():rule.IsLeftAnchored?StringTable.StringEntry245():string.Empty)+rule.Pattern+(rule.IsRightAnchored?StringTable.StringEntry245():string.Empty);
  string?best=null;
  int bestCount=int.MaxValue;
  foreach(Match match in keywordRegex.Matches(source))
  {
   string candidate=match.Value.Substring(1);
   int candidateCount=keywordCounts.GetValueOrDefault(candidate);
   if(candidateCount<bestCount||candidateCount==bestCount&&best!=null&&candidate.Length>best.Length){best=candidate;bestCount=candidateCount;}
  }
  return best;
 }
}
