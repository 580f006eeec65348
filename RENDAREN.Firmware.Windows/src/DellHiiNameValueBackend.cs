/*
 * Reads and writes firmware setup values through Dell's WMI classes in the root\dcim\sysman
 * namespace. Scalar reads search DCIM_BIOSEnumeration and then DCIM_BIOSString for a matching
 * AttributeName, turn Dell value codes into descriptions, and decode those against the IFR value
 * set. Ordered lists come from DCIM_OrderedComponent through DellBootOrderCodec. Each write first
 * re-reads the value and stops if it differs from what the caller expected, then calls
 * SetBIOSAttributes or ChangeBootOrder. WMI, permission and invalid-operation exceptions become
 * unavailable results that carry a detail message.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Management;
using RENDAREN.Firmware.Core.Hii.Setup;
namespace RENDAREN.Firmware.Windows;
public sealed class DellHiiNameValueBackend:WmiHiiNameValueBackend,IHiiNameValueOrderedListBackend{
    public override string Name=>"Dell Command Monitor WMI";
    protected override string NamespacePath=>@"root\dcim\sysman";
    public override HiiNameValueBackendReadResult Read(HiiNameValueTarget target){
        // OrderedList questions skip the attribute classes and are answered from the boot-order
        // components.
        if(string.Equals(target.QuestionType,"OrderedList",System.StringComparison.Ordinal))return ReadBootOrder(target);
        // Moves on to the next class only when the detail says the attribute or class is absent.
        // Any other failure, such as an access error or a value that does not map, is returned at
        // once so a later class cannot hide it.
        foreach(string className in new[]{"DCIM_BIOSEnumeration","DCIM_BIOSString"}){var result=ReadClass(target,className);if(result.Available)return result;if(!result.Detail.Contains("not exposed",System.StringComparison.OrdinalIgnoreCase)&&!result.Detail.Contains("Invalid class",System.StringComparison.OrdinalIgnoreCase))return result;}
        // Reached only when neither class holds the attribute.
        return new HiiNameValueBackendReadResult(false,null,target.Key+": not exposed by Dell BIOS WMI classes.");}
    private HiiNameValueBackendReadResult ReadClass(HiiNameValueTarget target,string className){
        try{using var searcher=new ManagementObjectSearcher(CreateScope(),new ObjectQuery("SELECT * FROM "+className));using var items=searcher.Get();
            // The trimmed AttributeName must equal the key exactly, and the first match wins.
            // CurrentValue becomes a description when exactly one code matches: current "2" with
            // codes ["1","2"] and descriptions ["Disabled","Enabled"] gives "Enabled". String
            // questions return that text as TextValue with a null numeric Value.
            foreach(ManagementObject item in items){using(item){if((item["AttributeName"] as string)?.Trim()!=target.Key)continue;var code=DellAttributeCodes.Describe(FirstString(item["CurrentValue"]),Strings(item,"PossibleValues"),Strings(item,"PossibleValuesDescription"));if(string.Equals(target.QuestionType,"String",System.StringComparison.Ordinal))return new HiiNameValueBackendReadResult(true,null,target.Key+"="+code){TextValue=code??string.Empty};
                    // Numeric questions need the text to decode exactly to an IFR value, otherwise
                    // the read fails.
                    if(!VendorValueCodec.TryDecode(target,code,out var numeric))return new HiiNameValueBackendReadResult(false,null,target.Key+": Dell exposes '"+(code??"<null>")+"', which does not exactly map to the IFR value set.");
                    return new HiiNameValueBackendReadResult(true,numeric,target.Key+"="+code);}}
            // The "not exposed" wording is what Read checks to try the next class.
            return new HiiNameValueBackendReadResult(false,null,target.Key+": not exposed by "+className+".");
        }catch(System.Exception ex) when(ex is ManagementException or System.UnauthorizedAccessException or System.InvalidOperationException){return new HiiNameValueBackendReadResult(false,null,Detail(ex));}}
    /// <summary>
    /// Compare-before-write: an unavailable read or any difference from expectedValue aborts before
    /// anything is encoded or sent.
    /// </summary>
    public override HiiNameValueBackendWriteResult Write(HiiNameValueTarget target,ulong expectedValue,ulong newValue){var before=Read(target);if(!before.Available||before.Value!=expectedValue)return new HiiNameValueBackendWriteResult(false,target.Key+": stale/unavailable before Dell write ("+before.Detail+").");
        // The encoded text goes through the same writer as WriteText, which turns a description
        // back into a Dell code.
        if(!VendorValueCodec.TryEncode(target,newValue,out var text))return new HiiNameValueBackendWriteResult(false,$"{target.Key}: raw value {newValue} has no unique Dell/IFR representation.");return WriteValueText(target,text);}
    /// <summary>
    /// Staleness check compares the current order with the expected order element by element.
    /// </summary>
    public HiiNameValueBackendWriteResult WriteOrderedList(HiiNameValueTarget target,System.Collections.Generic.IReadOnlyList<byte> expectedValue,System.Collections.Generic.IReadOnlyList<byte> newValue){var before=ReadBootOrder(target);if(!before.Available||before.OrderedValues==null||!before.OrderedValues.SequenceEqual(expectedValue))return new HiiNameValueBackendWriteResult(false,target.Key+": stale/unavailable before Dell boot-order write ("+before.Detail+").");
        // The codec yields the UUIDs in the requested order and the Dell boot list type they
        // belong to.
        if(!DellBootOrderCodec.TryEncode(target,newValue,out var uuids,out int bootListType,out var codecError))return new HiiNameValueBackendWriteResult(false,target.Key+": "+codecError);
        // The configuration is picked by an ElementName built from the list type. For example,
        // type 2 gives "Next Boot Configuration Setting : Boot List Type 2".
        try{var scope=CreateScope();string elementName=$"Next Boot Configuration Setting : Boot List Type {bootListType}";using var configurations=new ManagementObjectSearcher(scope,new ObjectQuery("SELECT * FROM DCIM_BootConfigSetting"));using var instances=configurations.Get();
            var configuration=instances.Cast<ManagementObject>().FirstOrDefault(x=>string.Equals(System.Convert.ToString(x["ElementName"])?.Trim(),elementName,System.StringComparison.Ordinal));
            if(configuration==null)return new HiiNameValueBackendWriteResult(false,target.Key+": Dell boot configuration '"+elementName+"' was not found.");
            // Without a Source parameter the method is not invoked at all.
            using(configuration)using(var parameters=configuration.GetMethodParameters("ChangeBootOrder")){if(parameters.Properties["Source"]==null)return new HiiNameValueBackendWriteResult(false,"ChangeBootOrder does not expose the required Source parameter.");
                // Source gets the complete new UUID order. AuthorizationToken is filled only when
                // the method declares it.
                parameters["Source"]=uuids.ToArray();if(parameters.Properties["AuthorizationToken"]!=null)parameters["AuthorizationToken"]=string.Empty;using var output=configuration.InvokeMethod("ChangeBootOrder",parameters,null);
                // The return value is found by GetResult and judged by IsSuccess. A failure is
                // reported with the raw value.
                var result=GetResult(output);if(!IsSuccess(result))return new HiiNameValueBackendWriteResult(false,$"ChangeBootOrder returned '{result??"<null>"}'.");}
            return new HiiNameValueBackendWriteResult(true,$"{target.Key}: requested Dell Boot List Type {bootListType} order through DCIM_BootConfigSetting.ChangeBootOrder.");
        }catch(System.Exception ex) when(ex is ManagementException or System.UnauthorizedAccessException or System.InvalidOperationException){return new HiiNameValueBackendWriteResult(false,Detail(ex));}}
    private HiiNameValueBackendReadResult ReadBootOrder(HiiNameValueTarget target){
        // Only the two properties the decoder needs are queried.
        try{using var searcher=new ManagementObjectSearcher(CreateScope(),new ObjectQuery("SELECT PartComponent, AssignedSequence FROM DCIM_OrderedComponent"));using var items=searcher.Get();
            var entries=new System.Collections.Generic.List<DellBootOrderEntry>();foreach(ManagementObject item in items){using(item){
                // Entries with a blank PartComponent are skipped rather than failing the read.
                var uuid=System.Convert.ToString(item["PartComponent"]);if(string.IsNullOrWhiteSpace(uuid))continue;
                // An unconvertible sequence fails the whole read instead of being skipped, so a
                // partial order is never decoded.
                uint sequence;try{sequence=System.Convert.ToUInt32(item["AssignedSequence"],CultureInfo.InvariantCulture);}catch(System.Exception parseError) when(parseError is FormatException or InvalidCastException or OverflowException){return new HiiNameValueBackendReadResult(false,null,target.Key+": invalid Dell AssignedSequence value ("+parseError.Message+").");}
                entries.Add(new DellBootOrderEntry(uuid,sequence));}}
            // The codec sorts the entries and decides which boot list type the target maps to.
            if(!DellBootOrderCodec.TryDecode(target,entries,out var values,out int bootListType,out var error))return new HiiNameValueBackendReadResult(false,null,target.Key+": "+error);
            // Value stays null, and the byte order is carried in OrderedValues.
            return new HiiNameValueBackendReadResult(true,null,$"{target.Key}: Dell Boot List Type {bootListType} read from DCIM_OrderedComponent."){OrderedValues=values};
        }catch(System.Exception ex) when(ex is ManagementException or System.UnauthorizedAccessException or System.InvalidOperationException){return new HiiNameValueBackendReadResult(false,null,Detail(ex));}}
    /// <summary>
    /// Compares ordinally with the TextValue from Read, which for enumerations is the description
    /// rather than the Dell code.
    /// </summary>
    public override HiiNameValueBackendWriteResult WriteText(HiiNameValueTarget target,string expectedValue,string newValue){var before=Read(target);if(!before.Available||!string.Equals(before.TextValue,expectedValue,System.StringComparison.Ordinal))return new HiiNameValueBackendWriteResult(false,target.Key+": stale/unavailable before Dell text write ("+before.Detail+").");return WriteValueText(target,newValue);}
    /// <summary>
    /// Only the first DCIM_BIOSService instance is used.
    /// </summary>
    private HiiNameValueBackendWriteResult WriteValueText(HiiNameValueTarget target,string valueText){try{var scope=CreateScope();using var searcher=new ManagementObjectSearcher(scope,new ObjectQuery("SELECT * FROM DCIM_BIOSService"));using var services=searcher.Get();var service=services.Cast<ManagementObject>().FirstOrDefault();
        if(service==null)return new HiiNameValueBackendWriteResult(false,"DCIM_BIOSService has no instances.");
        var code=valueText;
        // A null result means the key is not an enumeration with paired codes and descriptions, so
        // the text is sent unchanged.
        var enumeration=EnumerationCodes(scope,target.Key);
        // Enumeration values must resolve to a single Dell code. Otherwise the write fails and
        // lists the accepted descriptions.
        if(enumeration is var (codes,descriptions)){var vendorCode=DellAttributeCodes.Code(valueText,codes,descriptions);if(vendorCode==null)return new HiiNameValueBackendWriteResult(false,$"{target.Key}: '{valueText}' is not one of Dell's values ({string.Join(", ",descriptions)}).");code=vendorCode;}
        using(service)using(var parameters=service.GetMethodParameters("SetBIOSAttributes")){if(parameters.Properties["AttributeName"]==null||parameters.Properties["AttributeValue"]==null)return new HiiNameValueBackendWriteResult(false,"SetBIOSAttributes does not expose AttributeName/AttributeValue.");
            // Single-element arrays set one attribute per call.
            parameters["AttributeName"]=new[]{target.Key};parameters["AttributeValue"]=new[]{code};if(parameters.Properties["AuthorizationToken"]!=null)parameters["AuthorizationToken"]=string.Empty;using var output=service.InvokeMethod("SetBIOSAttributes",parameters,null);
            var result=GetResult(output);if(!IsSuccess(result))return new HiiNameValueBackendWriteResult(false,$"SetBIOSAttributes returned '{result??"<null>"}'.");
            // A successful return value can still hide a per-attribute rejection in SetResult.
            var rejected=RejectedAttributeResult(output);if(rejected!=null)return new HiiNameValueBackendWriteResult(false,$"SetBIOSAttributes rejected {target.Key} (SetResult {rejected}).");}
        return new HiiNameValueBackendWriteResult(true,$"{target.Key}: requested '{valueText}' (code {code}) through DCIM_BIOSService.");
    }catch(System.Exception ex) when(ex is ManagementException or System.UnauthorizedAccessException or System.InvalidOperationException){return new HiiNameValueBackendWriteResult(false,Detail(ex));}}
    /// <summary>
    /// Tries three property names in order. The first one present wins, even if its value is null.
    /// </summary>
    private static object? GetResult(ManagementBaseObject? output){if(output==null)return null;foreach(string name in new[]{"ReturnValue","return","Return"}){var property=output.Properties[name];if(property!=null)return property.Value;}return null;}
    /// <summary>
    /// Instances with no codes, or with a description count that differs from the code count, are
    /// passed over and the search continues.
    /// </summary>
    private (string[] Codes,string[] Descriptions)? EnumerationCodes(ManagementScope scope,string key){using var searcher=new ManagementObjectSearcher(scope,new ObjectQuery("SELECT * FROM DCIM_BIOSEnumeration"));using var items=searcher.Get();foreach(ManagementObject item in items){using(item){if((item["AttributeName"] as string)?.Trim()!=key)continue;var codes=Strings(item,"PossibleValues");if(codes is not {Length:>0})continue;var descriptions=Strings(item,"PossibleValuesDescription");if(descriptions==null||descriptions.Length!=codes.Length)continue;return (codes,descriptions);}}return null;}
    /// <summary>
    /// Normalises a property to a string array. A string[] is returned as is, and other arrays are
    /// converted with invariant culture, with null elements becoming "". A single string is
    /// wrapped, and a missing property or other type gives null. Enumerating Properties avoids an
    /// exception when the name is absent.
    /// </summary>
    private static string[]? Strings(ManagementBaseObject item,string property){object? value=item.Properties.Cast<PropertyData>().FirstOrDefault(x=>x.Name==property)?.Value;return value switch {string[] array=>array,System.Array array=>array.Cast<object>().Select(x=>System.Convert.ToString(x,CultureInfo.InvariantCulture)??"").ToArray(),string text=>new[]{text},_=>null};}
    /// <summary>
    /// A missing SetResult counts as no rejection.
    /// </summary>
    private static string? RejectedAttributeResult(ManagementBaseObject? output){object? value=output?.Properties.Cast<PropertyData>().FirstOrDefault(x=>x.Name=="SetResult")?.Value;return value==null?null:RejectedAttributeResult(value);}
    /// <summary>
    /// "0" and "" count as accepted. If any entry is anything else, every entry is joined: [0,5]
    /// gives "0,5".
    /// </summary>
    public static string? RejectedAttributeResult(object value){var entries=(value is System.Array array?array.Cast<object>().ToArray():new[]{value}).Select(x=>System.Convert.ToString(x,CultureInfo.InvariantCulture)??"").ToArray();return entries.Any(x=>x is not("0"or""))?string.Join(",",entries):null;}
}
/// <summary>
/// Returns the code unchanged when inputs are missing, lengths differ, or no code or several codes
/// match after trimming. Duplicate codes therefore keep the raw value.
/// </summary>
public static class DellAttributeCodes{public static string? Describe(string? code,string[]? codes,string[]? descriptions){if(code==null||codes==null||descriptions==null||codes.Length!=descriptions.Length)return code;var matches=Enumerable.Range(0,codes.Length).Where(i=>codes[i].Trim()==code.Trim()).ToArray();return matches.Length==1?descriptions[matches[0]].Trim():code;}
    /// <summary>
    /// A unique description match gives its code. Otherwise the text is accepted as a code if
    /// exactly one code equals it, and otherwise the result is null. Text "1" with codes ["1","2"]
    /// and descriptions ["Disabled","Enabled"] matches no description but one code, so it gives
    /// "1".
    /// </summary>
    public static string? Code(string text,string[] codes,string[] descriptions){var matches=Enumerable.Range(0,System.Math.Min(codes.Length,descriptions.Length)).Where(i=>descriptions[i].Trim()==text.Trim()).ToArray();return matches.Length==1?codes[matches[0]].Trim():codes.Count(x=>x.Trim()==text.Trim())==1?text.Trim():null;}
}
