/*
 * Looks up localized strings from the assembly's Resources through a ResourceManager created on
 * first use, and lets XAML reference them by key. LocExtension builds a Binding to the Value
 * property of a new LocalizationData holding its key, and reading Value asks the single shared
 * Provider for the string.
 */
using System;
using System.Resources;
using System.Windows.Markup;

namespace Elnerex.Wildcat.RestClient.RemoteData.Localization;

public class LocalizationData
{
    public string ResourceKey { get; set; } = string.Empty;

    /// <summary>
    /// Each read asks the shared provider again, and the class raises no change notifications.
    /// </summary>
    public object Value => Provider.Current.GetValue( ResourceKey );

    #region Resource Manager Provider Class

    private class Provider
    {
        internal static Provider Current
        {
            get { return c_instance; }
        }

        internal object GetValue( string key )
        {
            // A null or empty key yields an empty string without touching the ResourceManager.
            if( string.IsNullOrEmpty( key ) ) return string.Empty;

            // A key with no resource shows as bracketed text, so an absent key "Title" displays
            // "[Title]".
            return ResourceManager.GetString( key ) ?? "[" + key + "]";
        }

        private ResourceManager ResourceManager
        {
            get
            {
                // The manager is created on the first lookup and reused for later ones.
                if( m_resourceManager == null )
                {
                    m_resourceManager = new ResourceManager( "Elnerex.Wildcat.RestClient.Properties.Resources", typeof( Elnerex.Wildcat.RestClient.Properties.Resources ).Assembly );
                }

                return m_resourceManager;
            }
        }

        private static readonly Provider c_instance = new Provider();
        private ResourceManager m_resourceManager;
    }

    #endregion
}

/// <summary>
/// Localization MarkupExtension
/// This class allows xaml developers to use simple xaml syntax for localization
/// to bind against their localized resources.
/// 
/// For example:
/// 
/// <example>
///     <TextBox Header="{UL:Loc ExampleOnly_Key}" />
/// </example>
/// 
/// </summary>
[ContentProperty("ResourceKey")]
[MarkupExtensionReturnType(typeof(object))]
public class LocExtension : MarkupExtension
{
    public string ResourceKey { get; set; } = string.Empty;

    public LocExtension()
    { }

    public LocExtension( string key )
        : this()
    {
        ResourceKey = key;
    }

    public override object ProvideValue( IServiceProvider serviceProvider )
    {
        // Each use gets its own LocalizationData, and the string is resolved when WPF evaluates
        // the binding's Value path.
        var binding = new System.Windows.Data.Binding( "Value" )
        {
            Source = new LocalizationData
            {
                ResourceKey = ResourceKey
            }
        };

        // The binding's own ProvideValue result is returned so that WPF attaches the binding to
        // the target property.
        return binding.ProvideValue( serviceProvider );
    }
}
