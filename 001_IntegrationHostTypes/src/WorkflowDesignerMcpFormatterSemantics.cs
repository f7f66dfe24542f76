/*
 * Validates requests from an AI assistant connection that change a value formatter. It also turns
 * a valid request into a stable SHA-256 request fingerprint and a configuration field code. Target
 * and lookup-table summaries are checked with the same reference and fingerprint rules that
 * requests use. IsValidInput checks the references and fingerprints, then hands over to
 * IsValidValue, which checks the value against the chosen action and property.
 * ComputeRequestFingerprint and CreateConfigurationFieldCodes both run IsValidInput first and
 * throw ArgumentException carrying its message when it fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace IntegrationHost.Types {public static class WorkflowDesignerMcpFormatterSemantics {public static bool IsValidTargetSummary(WorkflowDesignerMcpFormatterTargetSummary target){
// A target summary is rejected when it is null, when any reference or fingerprint is malformed,
// when its kind is undefined, or when its label is blank or longer than 96 characters.
if(target==null||!IsOpaqueReference(target.OpaqueReference)||!IsFingerprint(target.Fingerprint,"fmtargetfp1_")||!IsOpaqueReference(target.ActivityOpaqueReference)||!IsOpaqueReference(target.ItemOpaqueReference)||!IsFingerprint(target.ItemFingerprint,"fmtitemfp1_")||!Enum.IsDefined(typeof(WorkflowDesignerMcpFormatterTargetKind),target.Kind)||String.IsNullOrWhiteSpace(target.DisplayLabel)||target.DisplayLabel.Length>96)return false;
// A variable expression counts as present when either its reference or its fingerprint is
// non-empty, and it is required exactly for the two append source expression kinds.
Boolean hasVariable=!String.IsNullOrEmpty(target.VariableExpressionOpaqueReference)||!String.IsNullOrEmpty(target.VariableExpressionFingerprint),requires=target.Kind==WorkflowDesignerMcpFormatterTargetKind.AppendSegmentSourceExpression||target.Kind==WorkflowDesignerMcpFormatterTargetKind.AppendLineSourceExpression;
// Presence must match the requirement both ways: an append source expression kind without an
// expression fails, and any other kind with one fails. When an expression is present, both halves
// must be well formed.
if(hasVariable!=requires||(hasVariable&&(!IsOpaqueReference(target.VariableExpressionOpaqueReference)||!IsFingerprint(target.VariableExpressionFingerprint,"fmtexprfp1_"))))return false;
// A null property list is treated as empty, so the length check below rejects it instead of
// throwing.
WorkflowDesignerMcpFormatterPropertySummary[] properties=target.Properties??Array.Empty<WorkflowDesignerMcpFormatterPropertySummary>();
// Needs one to nine properties, each non-null, well formed, of a defined kind and allowed for the
// target kind; Slice on AppendSegmentSourceExpression, for example, fails here.
if(properties.Length==0||properties.Length>9||!properties.All(property=>property!=null&&IsOpaqueReference(property.OpaqueReference)&&IsFingerprint(property.Fingerprint,"fmtpropfp1_")&&Enum.IsDefined(typeof(WorkflowDesignerMcpFormatterPropertyKind),property.Property)&&IsPropertySupportedForTarget(target.Kind,property.Property)))return false;
// No property kind may appear twice.
if(properties.Select(property=>property.Property).Distinct().Count()!=properties.Length)return false;
// References must also be unique, compared ordinally, so "Ab" and "ab" count as different.
return properties.Select(property=>property.OpaqueReference).Distinct(StringComparer.Ordinal).Count()==properties.Length;
}
/// <summary>
/// Lookup summaries share the 96-character label limit and use the "lookupfp1_" prefix, the same
/// prefix IsValidValue demands for lookup requests.
/// </summary>
public static Boolean IsValidLookupTableSummary(WorkflowDesignerMcpLookupTableSummary lookup){return lookup!=null&&IsOpaqueReference(lookup.OpaqueReference)&&IsFingerprint(lookup.Fingerprint,"lookupfp1_")&&!String.IsNullOrWhiteSpace(lookup.DisplayLabel)&&lookup.DisplayLabel.Length<=96;}
/// <summary>
/// Copies the request with every null string turned into an empty one and the slice copied field by
/// field. Because of this, the fingerprint below hashes a null field and an empty field alike.
/// </summary>
public static WorkflowDesignerMcpFormatterChangeInput Clone(WorkflowDesignerMcpFormatterChangeInput source){if(source==null)return null;return new WorkflowDesignerMcpFormatterChangeInput{SchemaVersion=source.SchemaVersion,InspectionOpaqueReference=source.InspectionOpaqueReference??"",InspectionFingerprint=source.InspectionFingerprint??"",ActivityOpaqueReference=source.ActivityOpaqueReference??"",TargetOpaqueReference=source.TargetOpaqueReference??"",TargetFingerprint=source.TargetFingerprint??"",ItemOpaqueReference=source.ItemOpaqueReference??"",ItemFingerprint=source.ItemFingerprint??"",PropertyOpaqueReference=source.PropertyOpaqueReference??"",PropertyFingerprint=source.PropertyFingerprint??"",VariableExpressionOpaqueReference=source.VariableExpressionOpaqueReference??"",VariableExpressionFingerprint=source.VariableExpressionFingerprint??"",Action=source.Action,Property=source.Property,Formatter=WorkflowDesignerMcpTemplateSemantics.Clone(source.Formatter),Slice=source.Slice==null?null:new WorkflowDesignerMcpFormatterSlice{Start=source.Slice.Start,End=source.Slice.End},LookupTableOpaqueReference=source.LookupTableOpaqueReference??"",LookupTableFingerprint=source.LookupTableFingerprint??""};}
/// <summary>
/// Returns false with a user-facing message in error; on success error is empty.
/// </summary>
public static Boolean IsValidInput(WorkflowDesignerMcpFormatterChangeInput input,out String error){
error=String.Empty;
// Only schema version 1 passes. Every reference must be well formed, each fingerprint must carry
// the prefix of its kind, and the action and property must be defined enum values.
if(input==null||input.SchemaVersion!=1||!IsOpaqueReference(input.InspectionOpaqueReference)||!IsFingerprint(input.InspectionFingerprint,"inspfp1_")||!IsOpaqueReference(input.ActivityOpaqueReference)||!IsOpaqueReference(input.TargetOpaqueReference)||!IsFingerprint(input.TargetFingerprint,"fmtargetfp1_")||!IsOpaqueReference(input.ItemOpaqueReference)||!IsFingerprint(input.ItemFingerprint,"fmtitemfp1_")||!IsOpaqueReference(input.PropertyOpaqueReference)||!IsFingerprint(input.PropertyFingerprint,"fmtpropfp1_")||!Enum.IsDefined(typeof(WorkflowDesignerMcpFormatterAction),input.Action)||!Enum.IsDefined(typeof(WorkflowDesignerMcpFormatterPropertyKind),input.Property)){error="The exact formatter inspection authority is invalid.";return false;}
// The variable expression pair is optional here, but if either half is non-empty both halves must
// be valid.
if((!String.IsNullOrEmpty(input.VariableExpressionOpaqueReference)||!String.IsNullOrEmpty(input.VariableExpressionFingerprint))&&(!IsOpaqueReference(input.VariableExpressionOpaqueReference)||!IsFingerprint(input.VariableExpressionFingerprint,"fmtexprfp1_"))){error="The exact formatter expression authority is invalid.";return false;}
return IsValidValue(input,out error);
}
/// <summary>
/// Remove is checked before the property, so a removal passes for any property as long as it
/// carries no formatter, slice or lookup fields.
/// </summary>
public static Boolean IsValidValue(WorkflowDesignerMcpFormatterChangeInput input,out String error){error=String.Empty;if(input.Action==WorkflowDesignerMcpFormatterAction.Remove){if(input.Formatter!=null||input.Slice!=null||!String.IsNullOrEmpty(input.LookupTableOpaqueReference)||!String.IsNullOrEmpty(input.LookupTableFingerprint)){error="A formatter removal cannot include a replacement value.";return false;}return true;}
// A slice needs Start and End each in 0..1000000 and not both zero: 0..5 passes, 0..0 fails.
if(input.Property==WorkflowDesignerMcpFormatterPropertyKind.Slice){if(input.Formatter!=null||input.Slice==null||input.Slice.Start<0||input.Slice.End<0||input.Slice.Start>1000000||input.Slice.End>1000000||(input.Slice.Start==0&&input.Slice.End==0)||!String.IsNullOrEmpty(input.LookupTableOpaqueReference)||!String.IsNullOrEmpty(input.LookupTableFingerprint)){error="The typed formatter slice is outside the supported bound.";return false;}return true;}
// A lookup change carries only a lookup-table reference and a fingerprint with the lookup prefix.
if(input.Property==WorkflowDesignerMcpFormatterPropertyKind.Lookup){if(input.Formatter!=null||input.Slice!=null||!IsOpaqueReference(input.LookupTableOpaqueReference)||!IsFingerprint(input.LookupTableFingerprint,"lookupfp1_")){error="A lookup formatter requires one opaque inspected lookup-table reference.";return false;}return true;}
// Every remaining property takes only a formatter value, so any slice or lookup field is rejected.
if(input.Slice!=null||!String.IsNullOrEmpty(input.LookupTableOpaqueReference)||!String.IsNullOrEmpty(input.LookupTableFingerprint)){error="The selected formatter property contains unrelated value fields.";return false;}
// The formatter must render and its family must match the property; Padding, for example, needs
// the Padding family. When rendering gives an error, that error becomes the message.
WorkflowDesignerMcpTemplateVariableFormatterFamily family;String renderHash,renderError;if(!WorkflowDesignerMcpTemplateSemantics.TryRenderFormatter(input.Formatter,out family,out renderHash,out renderError)||!PropertyMatchesFamily(input.Property,family)){error=String.IsNullOrEmpty(renderError)?"The closed formatter value does not match the selected property.":renderError;return false;}
return true;
}
/// <summary>
/// Starts from a fixed label, then appends every field of the normalized clone in a fixed order,
/// with enums as invariant integers and an absent slice as two empty fields. The result is 64
/// lowercase hex characters of SHA-256 over the UTF-8 text, so equal requests give equal
/// fingerprints under any culture.
/// </summary>
public static String ComputeRequestFingerprint(WorkflowDesignerMcpFormatterChangeInput input){String error;if(!IsValidInput(input,out error))throw new ArgumentException(error,nameof(input));var c=Clone(input);var value=new StringBuilder("integration-soup.workflow-designer.mcp-formatter-request.v1");Append(value,c.SchemaVersion.ToString(CultureInfo.InvariantCulture));Append(value,c.InspectionOpaqueReference);Append(value,c.InspectionFingerprint);Append(value,c.ActivityOpaqueReference);Append(value,c.TargetOpaqueReference);Append(value,c.TargetFingerprint);Append(value,c.ItemOpaqueReference);Append(value,c.ItemFingerprint);Append(value,c.PropertyOpaqueReference);Append(value,c.PropertyFingerprint);Append(value,c.VariableExpressionOpaqueReference);Append(value,c.VariableExpressionFingerprint);Append(value,((Int32)c.Action).ToString(CultureInfo.InvariantCulture));Append(value,((Int32)c.Property).ToString(CultureInfo.InvariantCulture));Append(value,SerializeFormatter(c.Formatter));Append(value,c.Slice?.Start.ToString(CultureInfo.InvariantCulture)??String.Empty);Append(value,c.Slice?.End.ToString(CultureInfo.InvariantCulture)??String.Empty);Append(value,c.LookupTableOpaqueReference);Append(value,c.LookupTableFingerprint);using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value.ToString()))).Replace("-",String.Empty).ToLowerInvariant();}
/// <summary>
/// Builds one code from the property name in lower case: TextFormat gives "formatter.textformat".
/// </summary>
public static String[] CreateConfigurationFieldCodes(WorkflowDesignerMcpFormatterChangeInput input){String error;if(!IsValidInput(input,out error))throw new ArgumentException(error,nameof(input));return new[]{"formatter."+input.Property.ToString().ToLowerInvariant()};}
/// <summary>
/// Maps each formatter property to the single renderer family it accepts; Slice, Lookup and any
/// unlisted kind return false.
/// </summary>
private static Boolean PropertyMatchesFamily(WorkflowDesignerMcpFormatterPropertyKind property,WorkflowDesignerMcpTemplateVariableFormatterFamily family){switch(property){case WorkflowDesignerMcpFormatterPropertyKind.Format:return family==WorkflowDesignerMcpTemplateVariableFormatterFamily.DateAndNumber;case WorkflowDesignerMcpFormatterPropertyKind.Encoding:return family==WorkflowDesignerMcpTemplateVariableFormatterFamily.Encoding;case WorkflowDesignerMcpFormatterPropertyKind.TextFormat:return family==WorkflowDesignerMcpTemplateVariableFormatterFamily.TextAndName;case WorkflowDesignerMcpFormatterPropertyKind.Truncation:return family==WorkflowDesignerMcpTemplateVariableFormatterFamily.Truncation;case WorkflowDesignerMcpFormatterPropertyKind.Padding:return family==WorkflowDesignerMcpTemplateVariableFormatterFamily.Padding;case WorkflowDesignerMcpFormatterPropertyKind.Remove:return family==WorkflowDesignerMcpTemplateVariableFormatterFamily.Remove;case WorkflowDesignerMcpFormatterPropertyKind.Replace:return family==WorkflowDesignerMcpTemplateVariableFormatterFamily.Replace;default:return false;}}
/// <summary>
/// Slice is refused only when the numeric value of the target kind lies between
/// AppendSegmentSourceExpression and AppendLineSourceExpression inclusive; every other property is
/// allowed for every target.
/// </summary>
private static Boolean IsPropertySupportedForTarget(WorkflowDesignerMcpFormatterTargetKind target,WorkflowDesignerMcpFormatterPropertyKind property)
{
return target<WorkflowDesignerMcpFormatterTargetKind.AppendSegmentSourceExpression||target>WorkflowDesignerMcpFormatterTargetKind.AppendLineSourceExpression||property!=WorkflowDesignerMcpFormatterPropertyKind.Slice;
}
/// <summary>
/// Joins kind, length, text, replacement and custom format with the ASCII unit separator, with null
/// text fields written as empty. A null formatter yields an empty string.
/// </summary>
private static String SerializeFormatter(WorkflowDesignerMcpTemplateVariableFormatter formatter){if(formatter==null)return String.Empty;return String.Join(((Char)31).ToString(CultureInfo.InvariantCulture),((Int32)formatter.Kind).ToString(CultureInfo.InvariantCulture),formatter.Length.ToString(CultureInfo.InvariantCulture),formatter.Text??String.Empty,formatter.Replacement??String.Empty,formatter.CustomFormat??String.Empty);}
/// <summary>
/// Each field is written as a newline, its length, a colon and the text, so "abc" adds "\n3:abc". A
/// separator inside a value therefore cannot shift field boundaries.
/// </summary>
private static void Append(StringBuilder source,String value){source.Append('\n');source.Append((value??String.Empty).Length.ToString(CultureInfo.InvariantCulture));source.Append(':');source.Append(value??String.Empty);}
/// <summary>
/// Allows 1 to 128 letters, digits, underscores or hyphens; Char.IsLetterOrDigit also admits
/// non-ASCII letters and digits.
/// </summary>
private static Boolean IsOpaqueReference(String value){return !String.IsNullOrWhiteSpace(value)&&value.Length<=128&&value.All(character=>Char.IsLetterOrDigit(character)||character=='_'||character=='-');}
/// <summary>
/// The prefix must be followed by exactly 64 lowercase hex digits, so a "lookupfp1_" fingerprint is
/// 74 characters long; uppercase hex fails.
/// </summary>
private static Boolean IsFingerprint(String value,String prefix){return !String.IsNullOrWhiteSpace(value)&&value.Length==prefix.Length+64&&value.StartsWith(prefix,StringComparison.Ordinal)&&value.Skip(prefix.Length).All(character=>(character>='0'&&character<='9')||(character>='a'&&character<='f'));}
}}
