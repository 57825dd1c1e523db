/*
 * Immutable holder for a conversion's JSON text, the number of entries written and the number of
 * rules skipped.
 */
namespace AdFilter;

public sealed class ConversionResult{
 private readonly string json;
 private readonly int ruleCount;
 private readonly int skippedRules;
 public ConversionResult(string json,int ruleCount,int skippedRules){this.json=json;this.ruleCount=ruleCount;this.skippedRules=skippedRules;}

 public string Json=>this.json;
 public int RuleCount=>ruleCount;
 public int SkippedRules=>this.skippedRules;
}
