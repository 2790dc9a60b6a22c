/*
 * Looks up one object by its Suid ID.
 */
using Carbon.Core;

namespace Carbon.Attributes
{
    public interface IAttributeProvider
    {
        ObjectBase GetObject(Suid objID);
    }
}
