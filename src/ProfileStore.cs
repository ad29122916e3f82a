/*
 * Keeps one static list of DeviceProfile objects built from XML. LoadProfiles replaces the list
 * with one disabled profile per matching node. LoadProfileFromFile appends one enabled profile
 * that has a single fixed item. FindProfile searches the list by path. LoadProfiles must run
 * first, because the list is null until it does and the other two methods would then throw.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Windows.Forms;

public static class ProfileStore
{
  private static List<DeviceProfile> profiles;

  public static void LoadProfiles( string filename )
  {
    XmlDocument doc = new XmlDocument();
    // With no resolver, external resources that the file references, such as DTDs, are not fetched
    // while loading.
    doc.XmlResolver = null;
    doc.Load( filename );
    // The list is replaced before parsing starts. If a node lacks any of the child elements read
    // below, SelectSingleNode gives null, the InnerText access throws, and the list keeps only the
    // profiles read so far.
    profiles = new List<DeviceProfile>();
    
    XmlNodeList nodes = doc.SelectNodes( StringResources.GetString( 673680851 ) );
    foreach ( XmlNode node in nodes )
    {
      DeviceProfile profile = new DeviceProfile();
      profile.SetName( node.SelectSingleNode( StringResources.GetString( 673680823 ) ).InnerText );
      profile.SetUser( node.SelectSingleNode( StringResources.GetString( 673678053 ) ).InnerText );
      profile.SetPath( node.SelectSingleNode( StringResources.GetString( 673680826 ) ).InnerText );
      profile.SetHost( node.SelectSingleNode( StringResources.GetString( 673680782 ) ).InnerText );
      profile.SetPassword( node.SelectSingleNode( StringResources.GetString( 673680787 ) ).InnerText );
      profile.SetEnabled( false );

      List<ConfigItem> items = new List<ConfigItem>();
      XmlNodeList itemNodes = node.SelectNodes( StringResources.GetString( 673680736 ) );
      foreach ( XmlNode itemNode in itemNodes )
      {
        ConfigItem item = new ConfigItem();
        item.SetKey( itemNode.SelectSingleNode( StringResources.GetString( 673680823 ) ).InnerText );
        item.SetValue( itemNode.SelectSingleNode( StringResources.GetString( 673680753 ) ).InnerText );
        item.SetKind( itemNode.SelectSingleNode( StringResources.GetString( 673680704 ) ).InnerText );
        items.Add( item );
      }
      profile.SetItems( items.ToArray() );
      profiles.Add( profile );
    }

  }

  /// <summary>
  /// Returns null when the file is missing or fails to parse, logging the parse error. The name and
  /// host come from fixed paths in the document, and the profile path is the one passed in. The
  /// profile is appended even if that path is already present.
  /// </summary>
  public static DeviceProfile LoadProfileFromFile( string filename, string path )
  {
   
    if ( !File.Exists( filename ) )
      return null;

    XmlDocument doc = new XmlDocument();
    doc.XmlResolver = null;
    try
    {
      doc.Load( filename );
    }
    catch ( Exception e )
    {
      AppState.Log( filename + StringResources.GetString( 673678485 ) + path + StringResources.GetString( 673678494 ), e );
      return null;
    }
    DeviceProfile profile = new DeviceProfile();
    profile.SetPath( path );
    profile.SetName( doc.SelectSingleNode( StringResources.GetString( 673680726 ) ).InnerText );
    profile.SetHost( doc.SelectSingleNode( StringResources.GetString( 673680680 ) ).InnerText );
    profile.SetEnabled( true );
    ConfigItem item = new ConfigItem();
    item.SetValue( StringResources.GetString( 673680643 ) );
    item.SetKey( StringResources.GetString( 673680662 ) );
    profile.SetItems( new ConfigItem[ 1 ] { item } );
    profiles.Add( profile );

    return profile;
  }


  /// <summary>
  /// Returns the first profile whose path equals the argument exactly (case-sensitive), or null
  /// when there is none.
  /// </summary>
  public static DeviceProfile FindProfile( string path )
  {
    foreach ( DeviceProfile profile in profiles )
    {
      if ( profile.GetPath() == path )
        return profile;
    }
    return null;
  }
}
