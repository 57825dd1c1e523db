/*
 * Holds one parsed filter rule and decides whether it applies to a request and whether it matches
 * a URL. AppliesTo filters by type bits, first- or third-party status and page domains. Matches
 * then tests the lowercased URL, either with the compiled regex or with a wildcard pattern in
 * which '*' matches any run and '^' matches a separator or the end. Host-anchored patterns are
 * tried only at the start of a host label, within the host bounds FilterIndex2 supplies.
 */
namespace AdFilter;

using System;
using System.Text.RegularExpressions;

public sealed class FilterRule{
 private readonly string text;
 private readonly string pattern;
 private readonly Regex regex;
 private bool isException;
 private bool isHostAnchored;
 private bool isLeftAnchored;
 private bool isRightAnchored;
 private FilterMode party;
 private bool isImportant;
 private bool isGenericHide;
 private bool isElemHide;
 private bool isGenericBlock;
 private bool isPageModifierOnly;
 private string keyword;
 private ExportFlags types=ExportFlags.Option14;
 private string[]includeDomains=Array.Empty<string>();
 private string[]excludeDomains=Array.Empty<string>();
 private string listId=string.Empty;

 internal FilterRule(string ruleText,string rulePattern,Regex ruleRegex){text=ruleText;pattern=rulePattern;regex=ruleRegex;}
 public string Text=>text;
 public string Pattern=>pattern;
 public Regex Regex=>regex;
 public bool IsException{get=>isException;internal set=>isException=value;}
 public bool IsHostAnchored{get=>isHostAnchored;internal set=>isHostAnchored=value;}
 public bool IsLeftAnchored{get=>isLeftAnchored;internal set=>isLeftAnchored=value;}
 public bool IsRightAnchored{get=>isRightAnchored;internal set=>isRightAnchored=value;}
 public ExportFlags Types{get=>types;internal set=>types=value;}
 public FilterMode Party{get=>party;internal set=>party=value;}
 public string[]IncludeDomains{get=>includeDomains;internal set=>includeDomains=value;}
 public string[]ExcludeDomains{get=>excludeDomains;internal set=>excludeDomains=value;}
 public bool IsImportant{get=>isImportant;internal set=>isImportant=value;}
 public bool IsGenericHide{get=>isGenericHide;internal set=>isGenericHide=value;}
 public bool IsElemHide{get=>isElemHide;internal set=>isElemHide=value;}
 public bool IsGenericBlock{get=>isGenericBlock;internal set=>isGenericBlock=value;}
 public bool IsPageModifierOnly{get=>isPageModifierOnly;internal set=>isPageModifierOnly=value;}
 public string ListId{get=>listId;internal set=>listId=value;}
 public string Keyword{get=>keyword;internal set=>keyword=value;}

 public bool AppliesTo(ExportFlags type,bool?isThirdParty,string?pageHost)
 {
  if((Types&type)==0)return false;
  switch(Party)
  {
   // Option1 needs a confirmed third-party request and Option2 a confirmed first-party one; an
   // unknown status (null) fails both.
   case FilterMode.Option1 when isThirdParty is not true:
   case FilterMode.Option2 when isThirdParty is not false:return false;
  }
  // With include domains, the page host must equal or be a subdomain of one of them, and an
  // unknown host fails; exclude domains are skipped when the host is unknown.
  if(IncludeDomains.Length>0)
  {
   if(pageHost is null)return false;
   bool included=false;
   foreach(string domain in IncludeDomains)
    if(DomainHelpers.IsSameOrSubdomain(pageHost,domain)){included=true;break;}
   if(!included)return false;
  }
  if(ExcludeDomains.Length>0&&pageHost is not null)
   foreach(string domain in ExcludeDomains)if(DomainHelpers.IsSameOrSubdomain(pageHost,domain))return false;
  return true;
 }

 public bool Matches(string url,int hostStart,int hostEnd)
 {
  if(Regex is not null)
  {
   // Regex rules run under the 50 ms timeout set in TryCreateRegex, and a timeout counts as no
   // match.
   try{return Regex.IsMatch(url);}
   catch(RegexMatchTimeoutException){return false;}
  }
  string rulePattern=Pattern;
  if(rulePattern.Length==0)return false;
  if(IsHostAnchored)
  {
   string prefix=GetLiteralPrefix(rulePattern);
   if(prefix.Length==0)return MatchAnywhere(url,rulePattern);
   int position=url.IndexOf(prefix,hostStart,StringComparison.Ordinal);
   while(position>=0&&position<=hostEnd)
   {
    if((position==hostStart||url[position-1]=='.')&&MatchWildcardAt(url,position,rulePattern,IsRightAnchored))return true;
    position=url.IndexOf(prefix,position+1,StringComparison.Ordinal);
   }
   return false;
  }
  if(IsLeftAnchored)return MatchWildcardAt(url,0,rulePattern,IsRightAnchored);
  return MatchAnywhere(url,rulePattern);
 }

 private bool MatchAnywhere(string url,string rulePattern)
 {
  // A leading '*' already lets the matcher slide along the URL, so one attempt from 0 covers every
  // start.
  if(rulePattern[0]=='*')return MatchWildcardAt(url,0,rulePattern,IsRightAnchored);
  string prefix=GetLiteralPrefix(rulePattern);
  // With no literal prefix (the pattern starts with '^'), every start up to and including
  // url.Length is tried.
  if(prefix.Length==0)
  {
   for(int start=0;start<=url.Length;start++)if(MatchWildcardAt(url,start,rulePattern,IsRightAnchored))return true;
   return false;
  }
  int position=url.IndexOf(prefix,StringComparison.Ordinal);
  while(position>=0)
  {
   if(MatchWildcardAt(url,position,rulePattern,IsRightAnchored))return true;
   position=url.IndexOf(prefix,position+1,StringComparison.Ordinal);
  }
  return false;
 }

 private static string GetLiteralPrefix(string rulePattern)
 {
  int index=rulePattern.IndexOfAny(['*','^']);
  return index<0?rulePattern:rulePattern.Substring(0,index);
 }

 /// <summary>
 /// Wildcard matcher with a single backtrack point: on a mismatch it goes back to the latest '*',
 /// lets it take one more input character and retries the rest of the pattern. A '^' matches one
 /// separator character, or nothing at the end of input. Without rightAnchored, success comes once
 /// the pattern is used up; with it, the input must be used up too.
 /// </summary>
 internal static bool MatchWildcardAt(string input,int start,string rulePattern,bool rightAnchored)
 {
  int inputIndex=start,patternIndex=0,starIndex=-1,starInputIndex=-1;
  while(true)
  {
   if(patternIndex==rulePattern.Length)
   {
    if(!rightAnchored||inputIndex==input.Length)return true;
   }
   else
   {
    char patternChar=rulePattern[patternIndex];
    if(patternChar=='*')
    {
     starIndex=patternIndex;
     starInputIndex=inputIndex;
     patternIndex++;
     continue;
    }
    if(inputIndex<input.Length)
    {
     char inputChar=input[inputIndex];
     if(patternChar=='^'?IsSeparatorChar(inputChar):patternChar==inputChar)
     {
      patternIndex++;
      inputIndex++;
      continue;
     }
    }
    else if(patternChar=='^')
    {
     patternIndex++;
     continue;
    }
   }
   // The match fails when there is no star to fall back on or the star already covers the rest of
   // the input.
   if(starIndex<0||starInputIndex>=input.Length)return false;
   starInputIndex++;
   inputIndex=starInputIndex;
   patternIndex=starIndex+1;
  }
 }

 /// <summary>
 /// A separator is any character other than ASCII letters, digits, '_', '-', '.' and '%'.
 /// </summary>
 internal static bool IsSeparatorChar(char ch)=>!char.IsAsciiLetterOrDigit(ch)&&ch!='_'&&ch!='-'&&ch!='.'&&ch!='%';

 /// <summary>
 /// Compiles the expression case-insensitive and culture-invariant with the 50 ms timeout; an
 /// invalid expression yields null.
 /// </summary>
 internal static Regex?TryCreateRegex(string expression)
 {
  try{return new(expression,RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,RegexTimeout);}
  catch(ArgumentException){return null;}
 }

 private static readonly TimeSpan RegexTimeout=TimeSpan.FromMilliseconds(50);
}
