/*
 * Declares the enums for completion kinds, property kinds and view kinds. Only CompletionType ends
 * with a None member, so the default value of PropertyType is Entity and the default value of
 * ViewType is Card.
 */
namespace BrariTro.Common

{
    public enum CompletionType
    {
        ViewBinding,
        FormattedText,
        FormattedTextAndProperty,
        EntityAndEnumeration,
        Entity,
        Property,
        ActionValidator,
        Filter,
        Feature,
        OrderOption,
        None
    }
    
    public enum PropertyType
    {
        Entity,
        Feature,
        Enumeration,
        FormattedText,
        Property,
        SubEntity,
        Validator,
        OrderOption,
        Filter,
        ActionValidator,
    }

    public enum ViewType
    {
        Card,
        CardExtension,
        Register,
        RegisterExtension
    }

}
