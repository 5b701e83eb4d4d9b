/*
 * Computes salted or unsalted SHA-256 and SHA-512 hex digests and uses them to sign and verify
 * ApiRequest objects. ApiSetHash blanks CheckHash, serializes the whole request to JSON, appends
 * the constant salt and stores the SHA-512 digest back in CheckHash. ApiCheckHash repeats those
 * steps on a received request and compares the digests case-insensitively. Signer and checker must
 * serialize the same property values in the same order, so changing any field after signing makes
 * the check fail. The private digest helpers encode text as UTF-8 and write two lowercase hex
 * characters per byte.
 */
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Valrabex.EventsClient
{
    internal class Crypt
    {
        public enum HashType
        {
            SHA256 = 0,
            SHA512 = 1
        }

        /// <summary>
        /// Appended to the input when salt is true, so a salted digest can only be reproduced with
        /// this same constant.
        /// </summary>
        private const string constSalt = "<salt-placeholder>";

        public static string GetHash(string text, HashType hashType, bool salt = false)
        {
            try
            {
                //Salt
                if (salt)
                    text += constSalt;

                //Execute Hash
                switch (hashType)
                {
                    case HashType.SHA256:
                        return GetSHA256(text);
                    case HashType.SHA512:
                        return GetSHA512(text);
                    default:
                        // An undefined value, such as (HashType)2 from a cast, returns this text
                        // instead of a digest, so a comparison against a real hex hash reports
                        // false.
                        return "Invalid Hash Type";
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// This compare the stringOriginal with the Hash value
        /// </summary>
        /// <param name="original">Original string to generate hash</param>
        /// <param name="hashString">Hash to compare</param>
        public static bool CheckHash(string original, string hashString, HashType hashType, bool salt = false)
        {
            try
            {
                string hash = GetHash(original, hashType, salt);

                // Both sides are lowercased, so an uppercase hex digest still matches; a null
                // hashString throws.
                return hash.ToLower() == hashString.ToLower();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public static bool ApiCheckHash(ApiRequest request)
        {
            try
            {
                string hash = request.CheckHash;
                // This changes the caller's object: CheckHash stays blank after the call, matching
                // the empty value that ApiSetHash hashed.
                request.CheckHash = "";
                string requestString = JsonConvert.SerializeObject(request);
                string hashCheck = GetHash(requestString, HashType.SHA512, true);

                return hashCheck.ToLower() == hash.ToLower();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public static bool ApiSetHash(ApiRequest request)
        {
            try
            {
                // Blanking first keeps any old hash out of the digest, so the signed JSON covers
                // ApiKey, Method and Data plus an empty CheckHash.
                request.CheckHash = "";
                string requestString = JsonConvert.SerializeObject(request);
                // SHA-512 yields 64 bytes, so the stored value is 128 lowercase hex characters.
                request.CheckHash = GetHash(requestString, HashType.SHA512, true);

                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private static string GetSHA256(string text)
        {
            try
            {
                UTF8Encoding UE = new UTF8Encoding();
                byte[] hashValue;
                byte[] ourBytes = UE.GetBytes(text);
                SHA256Managed sha = new SHA256Managed();

                string hash = string.Empty;
                hashValue = sha.ComputeHash(ourBytes);

                foreach (byte b in hashValue)
                {
                    // "{0:x2}" pads each byte to two lowercase hex digits, for example byte 10
                    // becomes "0a", so a SHA-256 digest is 64 characters long.
                    hash += string.Format("{0:x2}", b);
                }

                return hash;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private static string GetSHA512(string text)
        {
            try
            {
                UTF8Encoding UE = new UTF8Encoding();
                byte[] hashValue;
                byte[] ourBytes = UE.GetBytes(text);
                SHA512Managed sha = new SHA512Managed();
                string hash = string.Empty;
                hashValue = sha.ComputeHash(ourBytes);

                foreach (byte b in hashValue)
                {
                    hash += string.Format("{0:x2}", b);
                }

                return hash;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
