/*
 * Declares two exception types, each with a plain and a message constructor.
 * BasicCollection.CurrentItem throws EInvalidItemInCollection when its cursor is outside the list.
 */
using System;

namespace Quaretix.InShop.Misc.Exceptions
{
    public class ESQLError : Exception
    {
        public ESQLError()
        {
        }

        public ESQLError(string message) : base(message)
        {
        }
    }

    public class EInvalidItemInCollection : Exception
    {
        public EInvalidItemInCollection()
        {
        }

        public EInvalidItemInCollection(string message) : base(message)
        {
        }
    }
}
