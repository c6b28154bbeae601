/*
 * Four value kinds, numbered 0 to 3 in declaration order.
 */
namespace Galtevex.ViewModels;

public enum OxrmcKind
{
    Bool,
    Number,
    Text,
    Enum,
}
