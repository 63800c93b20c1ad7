/*
 * Supplies localized strings to XAML by resolving the key, given positionally or as Key, through
 * UiText.ByKey whenever the markup is evaluated.
 */
using System;
using System.Windows.Markup;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    public LocExtension() { }
    public LocExtension(string key) => Key = key;
    [ConstructorArgument("key")] public string Key { get; set; } = "";
    public override object ProvideValue(IServiceProvider serviceProvider) => UiText.ByKey(Key);
}
