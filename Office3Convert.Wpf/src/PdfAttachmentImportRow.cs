/*
 * Wraps an attachment import file as a bound row where only Name is editable; each actual change
 * raises PropertyChanged and calls the supplied callback.
 */
using System;
using System.ComponentModel;
using Office3Convert.Core;
namespace Office3Convert.Wpf;
public sealed class PdfAttachmentImportRow:INotifyPropertyChanged{
    private string _name;private readonly Action _changed;
    public PdfAttachmentImportRow(PdfAttachmentImportFile file,Action changed){
        Path=file.Path;Sha256=file.Sha256;_name=file.Name;_changed=changed;
    }
    public string Path{get;}
    public string Sha256{get;}
    public string Name{get=>_name;set{if(_name==value)return;_name=value;PropertyChanged?.Invoke(this,new(nameof(Name)));_changed();}}
    public event PropertyChangedEventHandler? PropertyChanged;
    public PdfAttachmentImportFile ToFile()=>new(){Path=Path,Name=Name,Sha256=Sha256};
}
