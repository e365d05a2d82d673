// Stand-in for the USB token vendor's .NET PKCS#11 wrapper: a reader in which no token is inserted. It
// initialises, lists no slot with a token, and refuses every session.
using System;

namespace eToken
{
    public static class PKCS11
    {
        public const int CKR_PIN_INCORRECT = 0xA0;
        public const int CKR_PIN_INVALID = 0xA1;
        public const int CKR_PIN_EXPIRED = 0xA3;
        public const int CKR_PIN_LOCKED = 0xA4;

        public static void Initialize(string libraryName)
        {
        }

        /// <summary>
        /// The tokenPresent argument is ignored and no slot is ever listed, whereas PKCS#11 with
        /// tokenPresent false lists every slot, including slots without a token.
        /// </summary>
        public static Slot[] GetSlotList(bool tokenPresent)
        {
            return new Slot[0];
        }

        public static Session OpenSession(Slot slot, int flags)
        {
            throw new InvalidOperationException("No token is present in the slot");
        }

        public class Slot
        {
        }

        public class Session
        {
            public Object[] FindObjects(Attribute[] template)
            {
                throw new InvalidOperationException("No token is present");
            }

            public int Login(int userType, string pin)
            {
                throw new InvalidOperationException("No token is present");
            }

            public void Logout()
            {
            }

            public void Close()
            {
            }
        }

        public class Object
        {
            public object Get(Session session, int attributeType)
            {
                throw new InvalidOperationException("No token is present");
            }
        }

        public class Attribute
        {
            public Attribute(int type, object value)
            {
            }
        }
    }
}
