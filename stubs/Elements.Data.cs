// Stub of the Elements.Data library, which no registry here serves: only the attributes that
// Awwdio's data types carry. They mark types for a data model that this library does not have.
namespace Elements.Data;

/// <summary>
/// Marks a type that belongs to the data model.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public class DataModelType : Attribute { }

/// <summary>
/// Names the type and assembly a data type was stored under before.
/// </summary>
[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
public class OldTypeName(string typeName, string assembly) : Attribute
{
    public string TypeName { get; } = typeName;
    public string Assembly { get; } = assembly;
}
