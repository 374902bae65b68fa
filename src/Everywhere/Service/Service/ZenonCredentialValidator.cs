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


    /// <summary>
    /// Checks user name and password credentials for one project host; the container reference lets
    /// the host find its project's sessions.
    /// </summary>
    class ZenonCredentialValidator : UserNamePasswordValidator
    {

        #region Attributes
        private ZenonProjectServiceContainer projectServiceContainer;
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

        #region PrivateMethod
        /// <summary>
        /// Turns a base64 RSA-encrypted password into characters; Convert throws FormatException on
        /// non-base64 input and Decrypt throws CryptographicException on bad ciphertext.
        /// </summary>
        private char[] _Decrypt(string inputString)
        {
            byte[] cipherText = null;
            byte[] clearText = null;
            char[] chars = null;
            cipherText = Convert.FromBase64String(inputString);
            // The true argument selects OAEP padding, so the client must encrypt with OAEP too.
            clearText = rsaCryptoProvider.Decrypt(cipherText, true);
            chars = Encoding.UTF8.GetChars(clearText);
            // The decrypted bytes are wiped once converted; returning a char array rather than a
            // string lets the caller clear it as well.
            Array.Clear(clearText, 0, clearText.Length);
            return chars;
        }
        #endregion

    }
}
