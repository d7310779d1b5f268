// Stands in for the ACadSharp library: ATTDEF, read as TEXT.
using ACadSharp.Entities;

namespace ACadSharp.Attributes;

public class AttributeDefinition : TextEntity
{
}
