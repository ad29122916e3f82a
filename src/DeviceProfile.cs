/*
 * Holds data with no logic of its own: ConfigItem carries a key, value and kind, and DeviceProfile
 * carries name, path, host, user, password, an enabled flag and a list of ConfigItem. ProfileStore
 * fills these objects from XML, and its FindProfile matches profiles on their path.
 */
using System.Collections.Generic;
using System.Linq;

public sealed class ConfigItem
{
  private string key;
  private string value;
  private string kind;
  public ConfigItem()
  {
    
  }

  public string GetKey()
  {
    return key;
  }

  public void SetKey( string value )
  {
    key = value;
  }

  public string GetValue()
  {
    return this.value;
  }

  public void SetValue( string value )
  {
    this.value = value;
  }

  public string GetKind()
  {
    return kind;
  }

  public void SetKind( string value )
  {
    kind = value;
  }

}

public sealed class DeviceProfile
{
  private List<ConfigItem> items;
  private string name;
  private string path;
  private string host;
  private string user;
  private string password;
  private bool enabled;
 

  public DeviceProfile()
  {
    items = new List<ConfigItem>();
  }

  public string GetName()
  {
    return name;
  }

  public void SetName( string value )
  {
    name = value;
  }

  public string GetPath()
  {
    return path;
  }

  public void SetPath( string value )
  {
    path = value;
  }

  public string GetHost()
  {
    return host;
  }

  public void SetHost( string value )
  {
    host = value;
  }

  public string GetUser()
  {
    return user;
  }

  public void SetUser( string value )
  {
    user = value;
  }

  public string GetPassword()
  {
    return password;
  }

  public void SetPassword( string value )
  {
    password = value;
  }

  public bool IsEnabled()
  {
    return enabled;
  }

  public void SetEnabled( bool value )
  {
    enabled = value;
  }

  /// <summary>
  /// Returns a copy of the list as an array, so changing the array does not change the profile's
  /// list. The ConfigItem objects themselves are shared.
  /// </summary>
  public ConfigItem[] GetItems()
  {
    return items.ToArray();
  }

  /// <summary>
  /// Copies the given array into a new list, so later changes to the caller's array do not affect
  /// the profile. A null array makes the List constructor throw.
  /// </summary>
  public void SetItems( ConfigItem[] value )
  {
    this.items = new List<ConfigItem>( value );
  }


}
