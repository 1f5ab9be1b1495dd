#region Using directives

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;

#endregion

namespace FlexDiskMessages.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Matches this regex expression against a string
        /// </summary>
        /// <param name="value">base string to match</param>
        /// <param name="regexPattern">Pattern to match against a string</param>
        /// <returns></returns>
        public static bool Matches(this string value, Regex regexPattern)
        {
            return regexPattern.IsMatch(value);
        }

        #region Equals and Compare

        /// <summary>
        ///     checks whether a string contains another ignoring case
        /// </summary>
        /// <param name="source">string to search in</param>
        /// <param name="target">string to search for</param>
        /// <returns></returns>
        public static bool ContainsIc(this string source, string target)
        {
            if (source == null &&
                target == null)
            {
                return false;
            }

            if (source == null)
            {
                return false;
            }

            if (target == null)
            {
                return false;
            }

            return source.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        ///     Returns an index of a target string in an ignore-case comparison
        /// </summary>
        /// <param name="source">base source</param>
        /// <param name="target">string to search for</param>
        /// <returns></returns>
        public static int IndexOfIc(this string source, string target)
        {
            if (source == null &&
                target == null)
            {
                return -1;
            }

            if (source == null)
            {
                return -1;
            }

            if (target == null)
            {
                return -1;
            }

            return source.IndexOf(target, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        ///     compares to a string ignoring case
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public static bool EqualsIc(this string source, string target)
        {
            if (source == null &&
                target == null)
            {
                return true;
            }

            if (source == null)
            {
                return false;
            }

            if (target == null)
            {
                return false;
            }

            return source.Equals(target, StringComparison.InvariantCultureIgnoreCase);
        }

        #endregion

        #region Empty getter

        /// <summary>
        ///     Checks to see if the string is empty
        /// </summary>
        /// <param name="s">A string to be checked</param>
        /// <returns>a bool to tell whether or not it is empty</returns>
        public static bool IsEmpty(this string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        /// <summary>
        ///     Checks to see if the string is not empty
        /// </summary>
        /// <param name="s">the string to check</param>
        /// <returns>a bool to tell whether or not it is not empty</returns>
        public static bool IsNotEmpty(this string s)
        {
            return !(s.IsEmpty());
        }

        /// <summary>
        ///     Capitalize first case
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static string CapitalizeFirstCase(this string value)
        {
            if (IsEmpty(value))
                return value;

            return value.Substring(0, 1).ToUpper() + value.Substring(1);
        }
        #endregion

        #region Hashing

        /// <summary>
        ///     Obsolute MD5 changed to SHA1
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ToSha1Sum(this string value)
        {
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(value));

                var sb = new StringBuilder();

                for (var i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }

                return sb.ToString().ToUpper();
            }
        }

        /// <summary>
        ///     Computes an upper-case hex MD5 hash of the string
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        [Obsolete("It's not recommended to use this since this is not FIPS compliant.")]
        public static string ToMd5(this string value)
        {
            using (var md5 = new MD5CryptoServiceProvider())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(value));

                var sb = new StringBuilder();

                for (var i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }

                return sb.ToString().ToUpper();
            }
        }

        #endregion

        #region Regex

        private static readonly Regex _splitCamelCase = new Regex(@"(?<=[a-z])([A-Z])",
            RegexOptions.Compiled);

        public static string ToSplitCamelCase(this string input)
        {
            return _splitCamelCase.Replace(input, " $1").Trim();
        }

        private static readonly Regex _objectIdValidate = new
            Regex("^[0-9a-fA-F]{24}$", RegexOptions.Compiled);

        public static bool IsValidObjectId(this string value)
        {
            return value == null ? false : _objectIdValidate.IsMatch(value);
        }

        private static readonly Regex _urlParse = new Regex(@"(^(?:.*:)//[^:|.]*:)(.*)(@.*)", RegexOptions.Compiled);

        private static readonly Regex _cloudUrlParse = new Regex(
            @"((?:gs|azure|s3)://)((.*)@)*([^/.]*)/([^ .]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        ///     Masks a URL password with a mask
        /// </summary>
        /// <param name="value"></param>
        /// <param name="mask"></param>
        /// <returns></returns>
        public static string MaskUri(this string value, string mask = "<masked_pwd>")
        {
            var match = _urlParse.Match(value);
            if (!match.Success)
            {
                return value;
            }

            return _urlParse.Replace(value, @"$1" + "{0}" + "$3").F(mask);
        }

        /// <summary>
        ///     Masks a URL password with a mask for a typical cloud url format of
        ///     http://host.[domain.com[:port]]/bucket or http://user@host.[domain.com[:port]]/bucket
        /// </summary>
        /// <param name="value"></param>
        /// <param name="mask"></param>
        /// <returns></returns>
        public static string MaskCloudUrl(this string value, string mask = "<masked>")
        {
            var match = _cloudUrlParse.Match(value);
            if (!match.Success)
            {
                return value;
            }

            return _cloudUrlParse.Replace(value, @"$1" + "{0}" + "@$4/$5").F(mask);
        }

        public static string EscapeUriString(this string value)
        {
            var match = _urlParse.Match(value);
            if (match.Success)
            {
                var enc = Uri.EscapeDataString(match.Groups[2].Value);
                return _urlParse.Replace(value, @"$1" + "{0}" + "$3").F(enc);
            }
            return value;
        }

        public static string UnescapeUriString(this string value)
        {
            var match = _urlParse.Match(value);
            if (match.Success)
            {
                var unescPass = Uri.UnescapeDataString(match.Groups[2].Value);
                return _urlParse.Replace(value, @"$1" + "{0}" + "$3").F(unescPass);
            }
            return value;
        }


        /// <summary>
        /// Removes the domain part after '@' from a user name.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static string UsernameWithoutDomain(this string value)
        {
            if (value == null)
                return null;

            if (!value.Contains("@"))
                return value;

            return value.Substring(0, value.IndexOfIc("@"));
        }

        #endregion

        #region Serializers and deserializers

        /// <summary>
        ///     Parses a string xml into a type
        /// </summary>
        /// <typeparam name="TType"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        public static TType ParseXml<TType>(this string value)
        {
            if (value.IsEmpty())
            {
                throw new NullReferenceException("Cannot parse empty or null string.");
            }

            var serializer = new XmlSerializer(typeof(TType));
            using (var reader = new StringReader(value))
            {
                return (TType)serializer.Deserialize(reader);
            }
        }

        public static TType ParseBinary<TType>(this string filename)
            where TType : class
        {
            if (!File.Exists(filename))
            {
                return null;
            }

            using (var memStream = new MemoryStream(File.ReadAllBytes(filename)))
            {
                var binFormatter = new BinaryFormatter { Binder = new RestrictedBinder(typeof(TType)) };
                memStream.Position = 0;
                return (TType)binFormatter.Deserialize(memStream);
            }
        }

        /// <summary>
        /// Limits binary deserialization to the requested type's assembly and plain framework data types.
        /// </summary>
        private sealed class RestrictedBinder : SerializationBinder
        {
            private readonly Assembly _allowedAssembly;

            public RestrictedBinder(Type rootType)
            {
                _allowedAssembly = rootType.Assembly;
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsAllowed(type))
                {
                    throw new SerializationException("Type not allowed for deserialization: " + typeName);
                }
                return type;
            }

            private bool IsAllowed(Type type)
            {
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                if (typeof(Delegate).IsAssignableFrom(type))
                    return false;
                if (type.IsGenericType && !type.GetGenericArguments().All(IsAllowed))
                    return false;
                if (type.Assembly == _allowedAssembly || type.IsPrimitive || type.IsEnum)
                    return true;

                return type.Assembly == typeof(object).Assembly &&
                       (type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) ||
                        type == typeof(TimeSpan) || type == typeof(Guid) ||
                        type.Namespace == "System.Collections.Generic");
            }
        }
        #endregion

        #region Encoding and decoding

        #region AES Encoding and Decoding

        /// <summary>
        /// AES util class
        /// </summary>
        internal static class AesUtil
        {
            public static byte[] EncryptStringToBytesAes(string plainText, byte[] key, byte[] iv)
            {
                // Check arguments. 
                if (plainText == null || plainText.Length <= 0)
                    throw new ArgumentNullException("plainText");
                if (key == null || key.Length == 0)
                    throw new ArgumentNullException("key");
                if (iv == null || iv.Length == 0)
                    throw new ArgumentNullException("key");
                byte[] encrypted;

                // Create an AesCryptoServiceProvider object 
                // with the specified key and IV. 
                using (var aesAlg = new AesCryptoServiceProvider())
                {
                    aesAlg.Key = key;
                    aesAlg.IV = iv;

                    // Create an encryptor to perform the stream transform.
                    var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                    // Create the streams used for encryption.
                    using (var msEncrypt = new MemoryStream())
                    {
                        using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        using (var swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                        encrypted = msEncrypt.ToArray();
                    }
                }


                // Return the encrypted bytes from the memory stream. 
                return encrypted;
            }

            public static string DecryptStringFromBytesAes(byte[] cipherText, byte[] key, byte[] iv)
            {
                // Check arguments. 
                if (cipherText == null || cipherText.Length == 0)
                    throw new ArgumentNullException("cipherText");
                if (key == null || key.Length == 0)
                    throw new ArgumentNullException("key");
                if (iv == null || iv.Length == 0)
                    throw new ArgumentNullException("key");

                string plaintext;

                // Create an AesCryptoServiceProvider object 
                // with the specified key and IV. 
                using (var aesAlg = new AesCryptoServiceProvider())
                {
                    aesAlg.Key = key;
                    aesAlg.IV = iv;

                    // Create a decrytor to perform the stream transform.
                    var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                    // Create the streams used for decryption. 
                    using (var msDecrypt = new MemoryStream(cipherText))
                    {
                        using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        using (var srDecrypt = new StreamReader(csDecrypt))
                        {
                            // Read the decrypted bytes from the decrypting stream 
                            // and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
                return plaintext;
            }

            public static string DecryptStringFromStringAes(string cipherText, byte[] key, byte[] iv)
            {
                return DecryptStringFromBytesAes(Convert.FromBase64String(cipherText), key, iv);
            }

            public static string EncryptStringToStringAes(string plainText, byte[] key, byte[] iv)
            {
                return Convert.ToBase64String(EncryptStringToBytesAes(plainText, key, iv));
            }

            public static byte[] GetAesIv()
            {
                using (var alg = new AesCryptoServiceProvider())
                {
                    return alg.IV;
                }
            }
        }

        public static string AesDecrypt(this string value)
        {
            return AesUtil.DecryptStringFromStringAes(value, _key, _iv);
        }

        public static string AesEncrypt(this string value)
        {
            return AesUtil.EncryptStringToStringAes(value, _key, _iv);
        }

        // Replace with the deployment's 256-bit key.
        private static readonly byte[] _key = new byte[32];

        // Replace with the deployment's 128-bit IV.
        private static readonly byte[] _iv = new byte[16];

        #endregion
        #region Base64 Encoding and Decoding

        public static string Base64Decode(this string base64EncodedData)
        {
            var base64 = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64);
        }

        public static string Base64Encode(this string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        #endregion

        #endregion

        #region Type Conversions
        /// <summary>
        ///     Warning: Exception is thrown if not able to convert.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int ToInt32(this string value)
        {
            int val;
            if (int.TryParse(value, out val))
            {
                return val;
            }

            throw new InvalidCastException("Cannot convert string to Int32: {0}".F(value));
        }

        public static int? ToNullableInt(this string value)
        {
            int val;
            if (int.TryParse(value, out val))
            {
                return val;
            }

            return null;
        }


        public static bool? ToBool(this string value)
        {
            bool val;
            if (bool.TryParse(value, out val))
            {
                return val;
            }

            return null;
        }

        public static string ToTitleCase(this string value)
        {
            return value == null
                ? null
                : Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(value.ToLower());
        }

        public static string ToCamelCase(this string value)
        {
            var t = Thread.CurrentThread.CurrentCulture.TextInfo;
            var sb = new StringBuilder();
            sb.Append(t.ToTitleCase(value).Replace(" ", ""));
            if (sb.Length > 0)
                sb[0] = t.ToLower(sb[0]);
            return sb.ToString();
        }

        public static string ToPascalCase(this string value)
        {
            var t = Thread.CurrentThread.CurrentCulture.TextInfo;
            var sb = new StringBuilder();
            var split = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var s in split)
            {
                sb.Append(t.ToUpper(s[0]));
                sb.Append(s.Substring(1).ToLower());
            }

            return sb.ToString();
        }

        /// <summary>
        /// returns generic strings
        /// </summary>
        /// <param name="s"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string F(this string s, params object[] args)
        {
            return args.Length >= 1 ? string.Format(s, args) : s;
        }

        public static SecureString ToSecureString(this string value)
        {
            return StringToSecureString(value);
        }

        /// <summary>
        /// converts a string value to a secure string
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static SecureString StringToSecureString(string value)
        {
            var ss = new SecureString();
            var len = value.Length;
            var chars = value.ToCharArray(0, len);
            foreach (var c in chars)
            {
                ss.AppendChar(c);
            }
            return ss;
        }

        public static MemoryStream ToStream(this string input)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(input));
        }

        public static byte[] GetBytes(string str)
        {
            var bytes = new byte[str.Length * sizeof(char)];
            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Gets the uri.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static Uri ToUri(this string value)
        {
            string apendHttpToStringBegin = "";
            if (!value.Contains("://"))
            {
                apendHttpToStringBegin = "http://";
            }

            return (new UriBuilder(apendHttpToStringBegin + value)).Uri;
        }

        /// <summary>
        /// To the big endian guid string.
        /// </summary>
        /// <param name="nativeGuid">The native unique.</param>
        /// <returns></returns>
        public static Guid ToEndianGuid(this string nativeGuid)
        {
            return new Guid(ToHexString(new Guid(nativeGuid).ToByteArray()));
        }

        private static string ToHexString(byte[] bytes)
        {
            var hex = new StringBuilder(bytes.Length*2);
            foreach (var num in bytes)
                hex.AppendFormat("{0:x2}", num);
            return hex.ToString();
        }
        #endregion

        #region Formatting

        /// <summary>
        ///Gets a system environment variable with a default
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="def">The default mappingname.</param>
        public static string GetEnvironmentVariable(this string value, string def = null)
        {
            string variableValue = Environment.GetEnvironmentVariable(value);
            return (variableValue.IsEmpty()) ? def : variableValue;
        }
        #endregion
    }
}
