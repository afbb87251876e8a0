/*
 * Writes the impersonation user name, domain and password into the site's configuration as Base64
 * ciphertext, and prepares WebCommon.config and a redirect Web.config at install time.
 * WriteCredentials picks the target: an instance configuration file when InstallConfig names one
 * for the folder, otherwise WebCommon.config, which is created with a minimal appSettings section
 * if absent. Both writers encrypt each value separately with CryptUtil.ActualEncrypt, then either
 * overwrite an existing add element's value or append a new one. ResetWebConfig is separate from
 * the credential path: it seeds WebCommon.config from Web.config once, refreshes Web.config's
 * write time and replaces the redirect folder's Web.config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace PelvoDex.SysConfig
{
	class WebConfigHelper
	{
		/// <summary>
		/// Entry point for storing credentials; every exception below it, including a missing or
		/// malformed file, a null appPath or a null value to encrypt, is printed to the console and
		/// swallowed, so the caller gets no failure signal.
		/// </summary>
		public void WriteCredentials(string appPath, string domainOrCompName, string username, string password)
		{
			try
			{
				// Either slash style counts as a trailing separator; without one, "D:\Site" +
				// "WebCommon.config" would give "D:\SiteWebCommon.config".
				if (!appPath.EndsWith("\\") && !appPath.EndsWith("/"))
				{
					appPath += "\\";
				}

				// A non-empty name selects an instance configuration file inside appPath; null or
				// empty falls back to WebCommon.config.
				string mainWebInstanceConfigFileName = InstallConfig.GetMainWebInstanceConfigFileName(appPath);
				if (!string.IsNullOrEmpty(mainWebInstanceConfigFileName))
				{
					string filepath = appPath + mainWebInstanceConfigFileName;
					WriteCredentialsToWebInstanceConfig(filepath, domainOrCompName, username, password);
				}
				else
				{
					WriteCredentialsToWebCommonConfig(appPath, domainOrCompName, username, password);
				}
			}
			catch(Exception ex)
			{
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
			}
		}

		/// <summary>
		/// Expects a document whose root element is instanceConfiguration with add key/value
		/// children. If the root has another name, rootNode is null and appending a missing key
		/// throws; an existing add element without a value attribute also throws at the indexer.
		/// </summary>
		private void WriteCredentialsToWebInstanceConfig(string filepath, string domainOrCompName, string username, string password)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(filepath);
			XmlNode rootNode = doc.SelectSingleNode("instanceConfiguration");

			// Both writers use these three keys, and each key is looked up before adding, so
			// repeated runs update the values in place instead of adding duplicate elements.
			Dictionary<string, string> dic = new Dictionary<string, string>();
			dic.Add("ImpersonateUserName", username);
			dic.Add("ImpersonateDomainName", domainOrCompName);
			dic.Add("ImpersonatePassword", password);

			var e = dic.GetEnumerator();
			CryptUtil crypt = new CryptUtil();
			// Every value is encrypted and placed in memory before the file on disk is touched, so
			// a failure inside this loop leaves the file unchanged.
			while (e.MoveNext())
			{
				string key = e.Current.Key;
				string plainText = e.Current.Value;
				// A null value makes ActualEncrypt throw during the UTF-8 conversion, which ends
				// the method before anything is saved.
				string cipherText = crypt.ActualEncrypt(plainText);
				XmlNode node = doc.SelectSingleNode(string.Format("instanceConfiguration/add[@key='{0}']", key));
				if (node != null)
				{
					node.Attributes["value"].Value = cipherText;
				}
				else
				{
					node = doc.CreateElement("add");
					XmlAttribute attrKey = doc.CreateAttribute("key");
					attrKey.Value = key;
					XmlAttribute attrValue = doc.CreateAttribute("value");
					attrValue.Value = cipherText;
					node.Attributes.Append(attrKey);
					node.Attributes.Append(attrValue);
					rootNode.AppendChild(node);
				}
			}

			// save the file: written beside it first, so a failed save leaves the original in place
			doc.Save(filepath + ".new");
			File.Delete(filepath);
			File.Move(filepath + ".new", filepath);
		}

		/// <summary>
		/// Writes the same keys into configuration/appSettings of WebCommon.config in appPath,
		/// creating the file and, if needed, the appSettings element first.
		/// </summary>
		private void WriteCredentialsToWebCommonConfig(string appPath, string domainOrCompName, string username, string password)
		{
			string webCommonFilepath = appPath + "WebCommon.config";
			// A new file starts with a declaration and one useUserDSNs setting of 0, so the load
			// below always finds configuration/appSettings.
			if (!File.Exists(webCommonFilepath))
			{
				string xml = "<?xml version=\"1.0\"?>\r\n"
							+ "<configuration><appSettings><add key=\"useUserDSNs\" value=\"0\" /></appSettings></configuration>";
				File.WriteAllText(webCommonFilepath, xml);
			}

			XmlDocument doc = new XmlDocument();
			doc.Load(webCommonFilepath);
			XmlNode rootNode = doc.SelectSingleNode("configuration/appSettings");
			// An existing file may lack appSettings; it is then appended as the last child of
			// configuration. With no configuration root, configurationNode is null and AppendChild
			// throws.
			if (rootNode == null)
			{
				XmlNode configurationNode = doc.SelectSingleNode("configuration");
				rootNode = doc.CreateElement("appSettings");
				configurationNode.AppendChild(rootNode);
			}


			Dictionary<string, string> dic = new Dictionary<string, string>();
			dic.Add("ImpersonateUserName", username);
			dic.Add("ImpersonateDomainName", domainOrCompName);
			dic.Add("ImpersonatePassword", password);

			var e = dic.GetEnumerator();
			CryptUtil crypt = new CryptUtil();
			while (e.MoveNext())
			{
				string key = e.Current.Key;
				string plainText = e.Current.Value;
				string cipherText = crypt.ActualEncrypt(plainText);
				// Matching is on the key attribute only, so other appSettings entries such as
				// useUserDSNs are left as they are.
				XmlNode node = doc.SelectSingleNode(string.Format("configuration/appSettings/add[@key='{0}']", key));
				if (node != null)
				{
					node.Attributes["value"].Value = cipherText;
				}
				else
				{
					node = doc.CreateElement("add");
					XmlAttribute attrKey = doc.CreateAttribute("key");
					attrKey.Value = key;
					XmlAttribute attrValue = doc.CreateAttribute("value");
					attrValue.Value = cipherText;
					node.Attributes.Append(attrKey);
					node.Attributes.Append(attrValue);
					rootNode.AppendChild(node);
				}
			}

			// save the file: written beside it first, so a failed save leaves the original in place
			doc.Save(webCommonFilepath + ".new");
			File.Delete(webCommonFilepath);
			File.Move(webCommonFilepath + ".new", webCommonFilepath);
		}

		/// <summary>
		/// Validates appPath, makes WebCommon.config from Web.config when only Web.config exists,
		/// sets Web.config's write time to now and then updates the redirect folder. Unlike
		/// WriteCredentials, validation failures are printed and then thrown as plain Exception.
		/// </summary>
		public static void ResetWebConfig(string appPath)
		{
			if (string.IsNullOrEmpty(appPath))
			{
				string msg = "Application path cannot be empty.";
				Console.WriteLine(msg);
				throw new Exception(msg);
			}
			if(!Directory.Exists(appPath))
			{
				string msg = string.Format("The application path '{0}' doesn't exist.", appPath);
				Console.WriteLine(msg);
				throw new Exception(msg);
			}
			if (!appPath.EndsWith("\\") && !appPath.EndsWith("/"))
			{
				appPath += "\\";
			}
			string webCommonFilepath = appPath + "WebCommon.config";
			string webFilepath = appPath + "Web.config";
			// An existing WebCommon.config is never overwritten, so credentials already written
			// there survive repeated resets.
			if (File.Exists(webFilepath) && !File.Exists(webCommonFilepath))
			{
				File.Copy(webFilepath, webCommonFilepath);
			}
			// Runs even when Web.config is absent, in which case File.SetLastWriteTimeUtc throws
			// FileNotFoundException and the redirect step is not reached.
			File.SetLastWriteTimeUtc(webFilepath, DateTime.UtcNow);

			HandleRedirectFromOldVDir(appPath);
		}

		/// <summary>
		/// Does nothing unless appPath has a RedirectFromOldVDir subfolder; then that folder's
		/// Web.config is replaced by Install\web_config_redirect.xml, and a missing source is
		/// printed and thrown.
		/// </summary>
		private static void HandleRedirectFromOldVDir(string appPath)
		{
			// redirect WebConfig
			//
			string dirPath = appPath + "RedirectFromOldVDir" + "\\";
			if (Directory.Exists(dirPath))
			{
				string srcFilepath = appPath + "Install\\web_config_redirect.xml";
				string targetFilepath = dirPath + "Web.config";
				if (!File.Exists(srcFilepath))
				{
					string msg = string.Format("The source file '{0}' doesn't exist.", srcFilepath);
					Console.WriteLine(msg);
					throw new Exception(msg);
				}

				// Overwrite is allowed so an older redirect Web.config is replaced; File.Copy
				// keeps the source's write time, so the next line sets it to now to mark the file
				// as changed.
				File.Copy(srcFilepath, targetFilepath, true);
				File.SetLastWriteTimeUtc(targetFilepath, DateTime.UtcNow);
			}
		}
	}

	/// <summary>
	/// Symmetric encryption with a key derived from fixed fields: ActualEncrypt turns UTF-8 text
	/// into Base64 ciphertext and ActualDecrypt reverses it.
	/// </summary>
	public class CryptUtil
	{
		/// <summary>
		/// Encrypt and decrypt both read these six fields, so text encrypted by one instance can be
		/// decrypted only by an instance with identical values.
		/// </summary>
		private string passPhrase = "REPLACE_WITH_PASSPHRASE";     // can be any string
		private string saltValue = "REPLACE_WITH_SALT";        // can be any string
		private string hashAlgorithm = "SHA1";             // can be "MD5"
		private int passwordIterations = 6;                  // can be any number
		private string initVector = "REPLACE_IV_16CHR";    // must be 16 bytes
		/// <summary>
		/// keySize / 8 is the key length in bytes, so 128 gives a 16-byte key drawn from
		/// PasswordDeriveBytes.
		/// </summary>
		private int keySize = 128;                // can be 192 or 128

		/// <summary>
		/// Returns null for null input instead of throwing; otherwise encrypts with a fresh
		/// instance using the default field values.
		/// </summary>
		public static string Encrypt(string plainText)
		{
			if (plainText != null)
			{
				CryptUtil crypt = new CryptUtil();
				return crypt.ActualEncrypt(plainText);
			}

			return null;
		}

		/// <summary>
		/// Derives the key from passPhrase, saltValue, hashAlgorithm and passwordIterations,
		/// encrypts in CBC mode with initVector and the default PKCS7 padding, then Base64-encodes.
		/// Padding always adds 1 to 16 bytes: 5 plaintext bytes give 16 cipher bytes and 24 Base64
		/// characters, while 16 bytes give 32 cipher bytes and 44 characters.
		/// </summary>
		public string ActualEncrypt(string plainText)
		{
			// convert strings into byte arrays.
			// Let us assume that strings only contain ASCII codes.
			// If strings include Unicode characters, use Unicode, UTF7, or UTF8
			// encoding.
			byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
			byte[] saltValueBytes = Encoding.ASCII.GetBytes(saltValue);

			// Convert our plaintext into a byte array.
			// Let us assume that plaintext contains UTF8-encoded characters.
			byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

			// First, we must create a password, from which the key will be derived.
			// This password will be generated from the specified passphrase and 
			// salt value. The password will be created using the specified hash 
			// algorithm. Password creation can be done in several iterations.
			PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations);

			// Use the password to generate pseudo-random bytes for the encryption
			// key. Specify the size of the key in bytes (instead of bits).
			byte[] keyBytes = password.GetBytes(keySize / 8);

			// Create uninitialized Rijndael encryption object.
			RijndaelManaged symmetricKey = new RijndaelManaged();

			// It is reasonable to set encryption mode to Cipher Block Chaining
			// (CBC). Use default options for other symmetric key parameters.
			symmetricKey.Mode = CipherMode.CBC;

			// Generate encryptor from the existing key bytes and initialization 
			// vector. Key size will be defined based on the number of the key 
			// bytes.
			ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);

			// Define memory stream which will be used to hold encrypted data.
			MemoryStream memoryStream = new MemoryStream();

			// Define cryptographic stream (always use Write mode for encryption).
			CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);

			// Start encrypting.
			cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);

			// Finish encrypting.
			cryptoStream.FlushFinalBlock();

			// Convert our encrypted data from a memory stream into a byte array.
			byte[] cipherTextBytes = memoryStream.ToArray();

			// Close both streams.
			memoryStream.Close();
			cryptoStream.Close();

			// Convert encrypted data into a base64-encoded string.
			string cipherText = Convert.ToBase64String(cipherTextBytes);

			// Return encrypted string.
			return cipherText;
		}

		/// <summary>
		/// Reverses ActualEncrypt: decodes Base64, derives the same key and IV, and decrypts in CBC
		/// mode. The buffer is sized to the ciphertext, and only the decryptedByteCount bytes
		/// actually read become the UTF-8 result. Input that is not valid Base64 throws
		/// FormatException, and null input also throws.
		/// </summary>
		public string ActualDecrypt(string cipherText)
		{
			// convert strings into byte arrays.
			// Let us assume that strings only contain ASCII codes.
			// If strings include Unicode characters, use Unicode, UTF7, or UTF8
			// encoding.
			byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
			byte[] saltValueBytes = Encoding.ASCII.GetBytes(saltValue);

			// Convert our ciphertext into a byte array.
			byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

			// First, we must create a password, from which the key will be 
			// derived. This password will be generated from the specified 
			// passphrase and salt value. The password will be created using
			// the specified hash algorithm. Password creation can be done in
			// several iterations.
			PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations);

			// Use the password to generate pseudo-random bytes for the encryption
			// key. Specify the size of the key in bytes (instead of bits).
			byte[] keyBytes = password.GetBytes(keySize / 8);

			// Create uninitialized Rijndael encryption object.
			RijndaelManaged symmetricKey = new RijndaelManaged();

			// It is reasonable to set encryption mode to Cipher Block Chaining
			// (CBC). Use default options for other symmetric key parameters.
			symmetricKey.Mode = CipherMode.CBC;

			// Generate decryptor from the existing key bytes and initialization 
			// vector. Key size will be defined based on the number of the key 
			// bytes.
			ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);

			// Define memory stream which will be used to hold encrypted data.
			MemoryStream memoryStream = new MemoryStream(cipherTextBytes);

			// Define cryptographic stream (always use Read mode for decryption).
			CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);

			// Since at this point we don't know what the size of decrypted data
			// will be, allocate the buffer long enough to hold ciphertext;
			// plaintext is never longer than ciphertext.
			byte[] plainTextBytes = new byte[cipherTextBytes.Length];

			// Start decrypting.
			int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);

			// Close both streams.
			memoryStream.Close();
			cryptoStream.Close();

			// Convert decrypted data into a string. 
			// Let us assume that the original plaintext string was UTF8-encoded.
			string plainText = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);

			// Return decrypted string.
			return plainText;
		}
	}
}
