/*
 * Exposes an update item as a bindable row whose Selected and Status notify listeners only when
 * the value actually changes; selection starts on for every item except optional ones.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RENDAREN.WindowsUpdate;
/// <summary>
/// Classification falls back to Type when empty, so an optional item with no classification shows
/// the optional label, then " · ", then its type.
/// </summary>
public sealed class UpdateRow:INotifyPropertyChanged{bool selected;string status;public UpdateRow(UpdateItem item){selected=!item.Optional;status=item.Downloaded?Strings.Status_Downloaded:Strings.Status_Available;Item=item;}public UpdateItem Item{get;}public bool Selected{get=>selected;set{Set(ref selected,value);}}public string Status{get=>status;set{Set(ref status,value);}}public string Title=>Item.Title;public string KB=>Item.KB;public string Classification=>(Item.Optional?Strings.Fact_Optional+" · ":"")+(Item.Classification.Length>0?Item.Classification:Item.Type);public string Reboot=>Item.RebootText;public event PropertyChangedEventHandler? PropertyChanged;void Set<T>(ref T field,T value,[CallerMemberName]string name=""){if(EqualityComparer<T>.Default.Equals(field,value))return;field=value;PropertyChanged?.Invoke(this,new(name));}}
