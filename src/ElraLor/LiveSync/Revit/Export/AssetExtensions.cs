/*
 * Extension methods over Revit's visual Asset API with two uses: Dump renders an asset tree as
 * indented text, and the Get and As* helpers look up properties by name and convert them to .NET
 * values. Dump enters through the public Asset overload, which fixes the culture, then recurses
 * through the private AssetProperties and AssetProperty overloads into nested property sets,
 * sub-assets and connected properties. Each As* method switches on the property's Type and casts
 * to the matching subclass, throwing InvalidCastException for any other type or element count.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace ElraLor.LiveSync.Revit.Export;

public static class AssetExtensions
{
  /// <summary>
  /// The first line holds the asset's name and library name, and everything below starts at a
  /// two-space indent, so a float property x prints as "  x: 0.5f".
  /// </summary>
  public static string Dump( this Asset asset )
  {
    // Number formatting in the interpolated strings follows CurrentCulture, so it is set to
    // invariant for the whole dump and restored in finally even when an unsupported property type
    // throws; under a German culture 0.5 would otherwise print as 0,5.
    var oldCulture = CultureInfo.CurrentCulture;
    CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
    try
    {
      var result = new StringBuilder();
      result.AppendLine( $"{asset.Name} / {asset.LibraryName}" );
      Dump( asset, result, indent: "  " );
      return result.ToString();
    }
    finally
    {
      CultureInfo.CurrentCulture = oldCulture;
    }
  }

  /// <summary>
  /// Visits children by index from 0 to Size - 1 at the same indent; an empty collection appends
  /// nothing.
  /// </summary>
  private static void Dump( this AssetProperties properties, StringBuilder result, string indent )
  {
    for ( var i = 0; i < properties.Size; ++i )
    {
      var p = properties[ i ];
      Dump( p, result, indent );
    }
  }

  /// <summary>
  /// Writes one "indent name: value" line whose format depends on the type: suffixes f, L and UL
  /// mark float, Int64 and UInt64, strings are quoted, and matrices, references, lists and unknown
  /// types print only a label. Nested property sets get an extra "P " prefix, sub-assets two more
  /// spaces.
  /// </summary>
  private static void Dump( this AssetProperty property, StringBuilder result, string indent )
  {
    result.Append( $"{indent}{property.Name}: " );
    switch ( property.Type )
    {
      case AssetPropertyType.APT_Unknown:
      {
        result.AppendLine( $"unknown" );
        break;
      }

      case AssetPropertyType.APT_Properties:
      {
        result.AppendLine( $"properties ..." );
        ((AssetProperties) property).Dump( result, indent + "P " );
        break;
      }

      case AssetPropertyType.APT_Boolean:
      {
        var p = (AssetPropertyBoolean) property;
        result.AppendLine( $"{p.Value}" );
        break;
      }

      case AssetPropertyType.APT_Enum:
      {
        var p = (AssetPropertyEnum) property;
        result.AppendLine( $"{p.Value} (enum)" );
        break;
      }

      case AssetPropertyType.APT_Integer:
      {
        var p = (AssetPropertyInteger) property;
        result.AppendLine( $"{p.Value}" );
        break;
      }

      case AssetPropertyType.APT_Float:
      {
        var p = (AssetPropertyFloat) property;
        result.AppendLine( $"{p.Value}f" );
        break;
      }

      case AssetPropertyType.APT_Double:
      {
        var p = (AssetPropertyDouble) property;
        result.AppendLine( $"{p.Value}" );
        break;
      }

      case AssetPropertyType.APT_DoubleArray2d:
      {
        var p = (AssetPropertyDoubleArray2d) property;
        // OfType<double> turns the 2D value into a typed sequence before the items are joined with
        // commas.
        result.AppendLine( $"{string.Join( ", ", p.Value.OfType<double>().Select( x => $"{x}" ) )}" );
        break;
      }

      case AssetPropertyType.APT_DoubleArray3d:
      {
        var p = (AssetPropertyDoubleArray3d) property;
        result.AppendLine( $"{string.Join( ", ", p.GetValueAsDoubles().Select( x => $"{x}" ) )}" );
        break;
      }

      case AssetPropertyType.APT_DoubleArray4d:
      {
        var p = (AssetPropertyDoubleArray4d) property;
        result.AppendLine( $"{string.Join( ", ", p.GetValueAsDoubles().Select( x => $"{x}" ) )}" );
        break;
      }

      case AssetPropertyType.APT_DoubleMatrix44:
      {
        result.AppendLine( $"4x4 matrix" );
        break;
      }

      case AssetPropertyType.APT_String:
      {
        var p = (AssetPropertyString) property;
        result.AppendLine( $"\"{p.Value}\"" );
        break;
      }

      case AssetPropertyType.APT_Time:
      {
        var p = (AssetPropertyTime) property;
        result.AppendLine( $"{p.Value}" );
        break;
      }

      case AssetPropertyType.APT_Distance:
      {
        var p = (AssetPropertyDistance) property;
        result.AppendLine( $"{p.Value} {p.GetUnitTypeId()?.TypeId}" );
        break;
      }

      case AssetPropertyType.APT_Asset:
      {
        result.AppendLine( $"asset ..." );
        ((Asset) property).Dump( result, indent + "  " );
        break;
      }

      case AssetPropertyType.APT_Reference:
      {
        result.AppendLine( $"reference" );
        break;
      }

      case AssetPropertyType.APT_Int64:
      {
        var p = (AssetPropertyInt64) property;
        result.AppendLine( $"{p.Value}L" );
        break;
      }
      
      case AssetPropertyType.APT_UInt64:
      {
        var p = (AssetPropertyUInt64) property;
        result.AppendLine( $"{p.Value}UL" );
        break;
      }
      
      case AssetPropertyType.APT_List:
      {
        result.AppendLine( $"list" );
        break;
      }

      case AssetPropertyType.APT_FloatArray:
      {
        var p = (AssetPropertyFloatArray) property;
        result.AppendLine( $"{string.Join( ", ", p.GetValue().Select( x => $"{x}f" ) )}" );
        break;
      }

      // Any type not listed aborts the whole dump with ArgumentOutOfRangeException.
      default:
        throw new ArgumentOutOfRangeException();
    }

    // Connected properties follow the property's own line with "C " added to the indent; they
    // recurse the same way, so each level of connection adds one more prefix.
    indent += "C ";
    foreach ( var connected in property.GetAllConnectedProperties() )
      connected.Dump( result, indent );
  }

  public static AssetProperty Get( this AssetProperties asset, string propertyName )
  {
    return asset.FindByName( propertyName );
  }

  /// <summary>
  /// The alias is tried only when propertyName finds nothing, so Get("a", "b") returns the "b"
  /// property when no "a" exists; a null alias yields null without a second lookup.
  /// </summary>
  public static AssetProperty Get( this AssetProperties asset, string propertyName, string? alias )
  {
    return asset.FindByName( propertyName ) ?? ( alias != null ? asset.FindByName( alias ) : null );
  }

  public static bool AsBoolean( this AssetProperty property )
  {
    return property.Type switch
    {
      AssetPropertyType.APT_Boolean => ((AssetPropertyBoolean) property).Value,
      _ => throw new InvalidCastException( $"property {property.Name} of type {property.Type} can't be cast to {typeof( bool )}" )
    };
  }

  /// <summary>
  /// Enum and integer properties both return their stored int unchanged, which AsEnum relies on.
  /// </summary>
  public static int AsInteger( this AssetProperty property )
  {
    return property.Type switch
    {
      AssetPropertyType.APT_Enum => ((AssetPropertyEnum) property).Value,
      AssetPropertyType.APT_Integer => ((AssetPropertyInteger) property).Value,
      _ => throw new InvalidCastException( $"property {property.Name} of type {property.Type} can't be cast to {typeof( int )}" )
    };
  }

  public static ElementId AsElementId( this AssetProperty property )
  {
    return property.Type switch
    {
      AssetPropertyType.APT_Int64 => new ElementId( ( (AssetPropertyInt64) property ).Value ),
      _ => throw new InvalidCastException( $"property {property.Name} of type {property.Type} can't be cast to {typeof( ElementId )}" )
    };
  }

  /// <summary>
  /// Boxes the int and unboxes it as TEnum, which works only when TEnum's underlying type is int;
  /// any other underlying type throws InvalidCastException at runtime.
  /// </summary>
  public static TEnum AsEnum<TEnum>( this AssetProperty property ) where TEnum : Enum
  {
    return (TEnum) (object) property.AsInteger();
  }

  /// <summary>
  /// Float values are widened to double, so a stored 0.1f comes back as about 0.100000001 rather
  /// than 0.1.
  /// </summary>
  public static double AsDouble( this AssetProperty property )
  {
    return property.Type switch
    {
      AssetPropertyType.APT_Float => ((AssetPropertyFloat) property).Value,
      AssetPropertyType.APT_Double => ((AssetPropertyDouble) property).Value,
      _ => throw new InvalidCastException( $"property {property.Name} of type {property.Type} can't be cast to {typeof( double )}" )
    };
  }

  /// <summary>
  /// Converts the stored value from the property's own unit into Revit internal units, so a length
  /// of 1000 millimetres becomes about 3.2808 feet.
  /// </summary>
  public static double AsDistance( this AssetProperty property )
  {
    return property.Type switch
    {
      AssetPropertyType.APT_Distance => UnitUtils.ConvertToInternalUnits( ((AssetPropertyDistance) property).Value, ((AssetPropertyDistance) property).GetUnitTypeId() ),
      _ => throw new InvalidCastException( $"property {property.Name} of type {property.Type} can't be cast to {typeof( double )} distance" )
    };
  }

  /// <summary>
  /// The list pattern needs exactly two doubles; any other count throws rather than truncating, and
  /// the values are narrowed to float.
  /// </summary>
  public static Vector2 AsVector2( this AssetProperty property )
  {
    return property.Type switch
    {
      AssetPropertyType.APT_DoubleArray2d => ((AssetPropertyDoubleArray2d) property).Value.OfType<double>().ToList() is [ var x, var y ]
        ? new Vector2( (float) x, (float) y )
        : throw new InvalidCastException( $"property {property.Name} of type {property.Type} can't be cast to {typeof( Vector2 )}" ),
      _ => throw new InvalidCastException( $"property {property.Name} of type {property.Type} can't be cast to {typeof( Vector2 )}" )
    };
  }

  /// <summary>
  /// Takes a 3D double array or a float array, each with exactly three elements; a four-element
  /// float array throws instead of being cut down.
  /// </summary>
  public static Vector3 AsVector3( this AssetProperty property )
  {
    return property.Type switch
    {
      AssetPropertyType.APT_DoubleArray3d => ((AssetPropertyDoubleArray3d) property).GetValueAsDoubles() is [ var x, var y, var z ]
        ? new Vector3( (float) x, (float) y, (float) z )
        : throw new InvalidCastException( $"property {property.Name} of type {property.Type} can't be cast to {typeof( Vector3 )}" ),

      AssetPropertyType.APT_FloatArray => ((AssetPropertyFloatArray) property).GetValue() is [ var x, var y, var z ]
        ? new Vector3( x, y, z )
        : throw new InvalidCastException( $"property {property.Name} of type {property.Type} can't be cast to {typeof( Vector3 )}" ),

      _ => throw new InvalidCastException( $"property {property.Name} of type {property.Type} can't be cast to {typeof( Vector3 )}" )
    };
  }

  /// <summary>
  /// Unlike AsVector3, this also takes a 4D double array and drops its fourth component, so 0.2,
  /// 0.4, 0.6, 1 gives (0.2, 0.4, 0.6); float arrays throw here.
  /// </summary>
  public static Vector3 AsColor( this AssetProperty property )
  {
    return property.Type switch
    {
      AssetPropertyType.APT_DoubleArray3d => ((AssetPropertyDoubleArray3d) property).GetValueAsDoubles() is [ var x, var y, var z ]
        ? new Vector3( (float) x, (float) y, (float) z )
        : throw new InvalidCastException( $"property {property.Name} of type {property.Type} can't be cast to {typeof( Vector3 )}" ),

      AssetPropertyType.APT_DoubleArray4d => ((AssetPropertyDoubleArray4d) property).GetValueAsDoubles() is [ var x, var y, var z, _ ]
        ? new Vector3( (float) x, (float) y, (float) z )
        : throw new InvalidCastException( $"property {property.Name} of type {property.Type} can't be cast to {typeof( Vector3 )}" ),

      _ => throw new InvalidCastException( $"property {property.Name} of type {property.Type} can't be cast to {typeof( Vector3 )}" )
    };
  }

  public static string AsString( this AssetProperty property )
  {
    return property.Type switch
    {
      AssetPropertyType.APT_String => ((AssetPropertyString) property).Value,
      _ => throw new InvalidCastException( $"property {property.Name} of type {property.Type} can't be cast to {typeof( string )}" )
    };
  }
}
