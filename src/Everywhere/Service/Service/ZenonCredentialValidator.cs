/*
 * Authenticates each request's user name and RSA-encrypted password for one project's data
 * service, and ties the user name to a session in the project container. The password arrives
 * Base64-encoded, is decrypted with the private key, is NUL-terminated, and is passed pinned to
 * the project container. That container either creates a new session with it or has an existing
 * session check it.
 */
namespace Everywhere.Service.Service
{
    using Everywhere.Service.Data;
    using Everywhere.Service;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IdentityModel.Selectors;
    using System.Security.Cryptography;
    using System.ServiceModel;
    using System.Text;


    class ZenonCredentialValidator : UserNamePasswordValidator
    {

        #region Attributes
        private ZenonProjectServiceContainer projectServiceContainer;
        /// <summary>
        /// Private key used only to decrypt passwords; the other project validators share it, and
        /// ZenonServiceContainer disposes it, not this class.
        /// </summary>
        private RSACryptoServiceProvider rsaCryptoProvider;
        #endregion
        #region Properties
        internal ZenonProjectServiceContainer ProjectServiceContainer { get { return projectServiceContainer; } }
        #endregion

        #region Constructor/Destructor
        internal ZenonCredentialValidator(ZenonProjectServiceContainer projectServiceContainer, RSACryptoServiceProvider privateKeyProvider)
            : base()
        {
            this.projectServiceContainer = projectServiceContainer;
            this.rsaCryptoProvider = privateKeyProvider;
        }
        #endregion

        #region PublicMethods
        /// <summary>
        /// Accepts the request when the user name is "user@device" of a runtime user and the
        /// password decrypts to that user's; finds or creates the session of this user name. Any
        /// failure throws, so the client gets 401. The decrypted characters are cleared.
        /// </summary>
        public override unsafe void Validate(string userName, string password)
        {
            char[] chars = null;
            char[] szPassword = null;

            try
            {
                // An empty user name is refused here, but an empty password string goes on to
                // decryption.
                if (String.IsNullOrEmpty(userName) || password == null)
                {
                    throw new System.IdentityModel.Tokens.SecurityTokenException("No credentials.");
                }

                chars = _Decrypt(password);
                // The runtime takes the password NUL-terminated.
                szPassword = new char[chars.Length + 1];
                // The extra element stays '\0' because new arrays are zeroed; e.g. the decrypted
                // "abc" becomes the four chars a, b, c and '\0'.
                Array.Copy(chars, szPassword, chars.Length);

                // Pinning keeps the pointer valid while native code reads it; the pointer must not
                // be kept past this block.
                fixed (char* pPassword = szPassword)
                {
                    ZenonDataServiceSession session = projectServiceContainer.GetSession(userName);

                    if (session == null)
                    {
                        session = projectServiceContainer.CreateSession(userName, (ushort*)pPassword);
                    }
                    else if (!session.CheckPassword((ushort*)pPassword))
                    {
                        throw new System.IdentityModel.Tokens.SecurityTokenException("Unknown user or wrong password.");
                    }

                    session.Touch();
                }
            }
            finally
            {
                // Runs even when decryption or sign-in throws, so no plaintext copy outlives the
                // call in these arrays.
                if (chars != null)
                {
                    Array.Clear(chars, 0, chars.Length);
                }
                if (szPassword != null)
                {
                    Array.Clear(szPassword, 0, szPassword.Length);
                }
            }
        }
        #endregion

        #region PrivateMethod
        private char[] _Decrypt(string inputString)
        {
            byte[] cipherText = Convert.FromBase64String(inputString);
            // The true argument selects OAEP padding; a wrong key or damaged ciphertext throws
            // CryptographicException, and bad Base64 on the line above throws FormatException.
            byte[] clearText = rsaCryptoProvider.Decrypt(cipherText, true);
            char[] chars = Encoding.UTF8.GetChars(clearText);
            Array.Clear(clearText, 0, clearText.Length);
            return chars;
        }
        #endregion

    }
}
