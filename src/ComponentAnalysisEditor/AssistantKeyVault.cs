    /*
     * Saves, loads and deletes a single API key file for the current Windows user. The key is
     * encrypted with keys derived from the operator's password and tagged with HMAC-SHA256, and
     * the result is then wrapped with DPAPI. Save builds the envelope through Encrypt and writes
     * it through a temporary file. Load reads the file, removes the DPAPI layer and hands the
     * envelope to Decrypt. Save, Load and Delete run under one static lock. Save (when a file
     * already exists) and Delete first call Load, so they need the password that opens the current
     * file. Cryptographic failures reach the caller as one generic unlock message.
     */
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    namespace ComponentAnalysisEditor
    {
        /// <summary>
        /// Stores the API key as an authenticated PBKDF2/AES-256 envelope, additionally
        /// protected for the current Windows user. The envelope is decryptable only when
        /// the operator provides the password explicitly for the current operation.
        /// </summary>
        internal sealed class AssistantKeyVault
        {
            /// <summary>
            /// Written into every envelope, but Decrypt accepts only this exact value, so changing
            /// it makes existing files fail to unlock.
            /// </summary>
            private const int Iterations = 600000;
            private const int SaltLength = 32;
            private const int IvLength = 16;
            private const int TagLength = 32;
            /// <summary>
            /// Upper bound checked on the file before reading and again on the envelope in Decrypt,
            /// which keeps allocations small.
            /// </summary>
            private const int MaximumFileLength = 16 * 1024;
            /// <summary>
            /// One message for every unlock failure, so a wrong password, a damaged file and an
            /// invalid decrypted key look the same to the caller.
            /// </summary>
            private const string UnlockError =
                "Could not unlock the saved API key. The password is incorrect or the saved file is damaged.";
            /// <summary>
            /// Eight-byte marker written first in each envelope and compared byte by byte in
            /// Decrypt.
            /// </summary>
            private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MCATKEY1");
            /// <summary>
            /// Static, so all vault instances serialize against each other whatever their path.
            /// Monitor locks are reentrant, which lets Save and Delete call Load while holding it.
            /// </summary>
            private static readonly object StorageLock = new object();
            /// <summary>
            /// No byte order mark, and throws on invalid bytes. Corrupt plaintext therefore raises
            /// DecoderFallbackException, an ArgumentException, instead of yielding replacement
            /// characters.
            /// </summary>
            private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

            public AssistantKeyVault(string path = null)
            {
                // Defaults to api-key.bin under the user's local application data folder.
                // GetFullPath resolves a relative path against the current directory at
                // construction time.
                FilePath = Path.GetFullPath(path ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MCAT", "OpenAI", "api-key.bin"));
            }

            public string FilePath { get; private set; }

            public bool Exists
            {
                get { return File.Exists(FilePath); }
            }

            public void Save(string apiKey, string password)
            {
                ValidatePassword(password);
                ValidateApiKey(apiKey);
                lock (StorageLock)
                {
                    // Replacing requires this password to open the current file first, so a wrong
                    // password throws before anything is written. Changing the password therefore
                    // means Delete followed by Save.
                    bool replace = Exists;
                    if (replace) Load(password);
                    byte[] envelope = null;
                    byte[] protectedBytes = null;
                    string temporaryPath = null;
                    try
                    {
                        envelope = Encrypt(apiKey, password);
                        protectedBytes = ProtectedData.Protect(
                            envelope, null, DataProtectionScope.CurrentUser);
                        string directory = Path.GetDirectoryName(FilePath);
                        Directory.CreateDirectory(directory);
                        // The temporary file sits in the target directory, so the final replace or
                        // move stays on one volume. The random name plus CreateNew avoid
                        // overwriting any other file.
                        temporaryPath = Path.Combine(
                            directory, ".api-key-" + Guid.NewGuid().ToString("N") + ".tmp");
                        using (var stream = new FileStream(
                            temporaryPath, FileMode.CreateNew, FileAccess.Write,
                            FileShare.None, 4096, FileOptions.WriteThrough))
                        {
                            stream.Write(protectedBytes, 0, protectedBytes.Length);
                            // Flush(true) asks the operating system to write the bytes to disk
                            // before the file is renamed into place.
                            stream.Flush(true);
                        }
                        // File.Replace needs an existing destination and File.Move fails if one
                        // exists, hence the branch on the state read under the lock.
                        if (replace) File.Replace(temporaryPath, FilePath, null);
                        else File.Move(temporaryPath, FilePath);
                        // Clearing the path marks success, so the finally block leaves the renamed
                        // file alone. After any earlier failure it deletes the leftover temporary
                        // file.
                        temporaryPath = null;
                    }
                    finally
                    {
                        Clear(envelope);
                        Clear(protectedBytes);
                        if (temporaryPath != null && File.Exists(temporaryPath))
                            File.Delete(temporaryPath);
                    }
                }
            }

            public string Load(string password)
            {
                ValidatePassword(password);
                lock (StorageLock)
                {
                    byte[] protectedBytes = null;
                    byte[] envelope = null;
                    try
                    {
                        using (var stream = new FileStream(
                            FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // Empty or oversize files are rejected before allocating. Within this
                            // bound the cast to int cannot overflow.
                            if (stream.Length <= 0 || stream.Length > MaximumFileLength)
                                throw new CryptographicException(UnlockError);
                            protectedBytes = new byte[(int)stream.Length];
                            int offset = 0;
                            // Read may return fewer bytes than requested, so the loop runs until
                            // the buffer is full. A zero-byte read means the file ended early and
                            // is treated as damage.
                            while (offset < protectedBytes.Length)
                            {
                                int read = stream.Read(
                                    protectedBytes, offset, protectedBytes.Length - offset);
                                if (read == 0) throw new CryptographicException(UnlockError);
                                offset += read;
                            }
                        }
                        // DPAPI with CurrentUser scope fails for data written by another Windows
                        // user. That failure and Decrypt's are both rethrown below with
                        // UnlockError, while a missing file and other I/O errors propagate
                        // unchanged.
                        envelope = ProtectedData.Unprotect(
                            protectedBytes, null, DataProtectionScope.CurrentUser);
                        return Decrypt(envelope, password);
                    }
                    catch (CryptographicException) { throw new CryptographicException(UnlockError); }
                    finally { Clear(protectedBytes); Clear(envelope); }
                }
            }

            public void Delete(string password)
            {
                lock (StorageLock)
                {
                    // Load proves the password before removal; a wrong password throws and the
                    // file stays.
                    Load(password);
                    File.Delete(FilePath);
                }
            }

            private static void ValidatePassword(string password)
            {
                // Whitespace-only passwords are refused, and length is counted in UTF-16
                // characters.
                if (String.IsNullOrWhiteSpace(password) || password.Length < 8
                    || password.Length > 1024)
                    throw new ArgumentException(
                        "Enter a storage password of 8 to 1024 characters.", "password");
            }

            private static void ValidateApiKey(string apiKey)
            {
                // Example: "sk-abc" fails at 6 characters (the minimum is 20). A 51-character key
                // starting with sk- passes this check and then needs every character to be visible
                // ASCII.
                if (String.IsNullOrEmpty(apiKey) || !apiKey.StartsWith("sk-", StringComparison.Ordinal)
                    || apiKey.Length < 20 || apiKey.Length > 4096)
                    throw new ArgumentException(
                        "Enter a Secret key beginning with sk-. A Tracking ID cannot be used.", "apiKey");
                // Only '!' (0x21) through '~' (0x7E) are allowed, which excludes spaces, tabs,
                // line breaks and non-ASCII letters.
                foreach (char ch in apiKey)
                    if (ch < '!' || ch > '~') throw new ArgumentException(
                        "The API key must not contain spaces or line breaks.", "apiKey");
            }

            private static byte[] Encrypt(string apiKey, string password)
            {
                byte[] salt = new byte[SaltLength];
                byte[] iv = new byte[IvLength];
                byte[] derived = null;
                byte[] encryptionKey = null;
                byte[] macKey = null;
                byte[] plaintext = null;
                try
                {
                    // A fresh salt and IV on every save, so saving the same key twice yields
                    // different envelopes.
                    using (var random = RandomNumberGenerator.Create())
                    {
                        random.GetBytes(salt);
                        random.GetBytes(iv);
                    }
                    // The 64 derived bytes split into a 32-byte AES-256 key and a separate 32-byte
                    // HMAC key.
                    derived = Derive(password, salt);
                    encryptionKey = Slice(derived, 0, 32);
                    macKey = Slice(derived, 32, 32);
                    plaintext = StrictUtf8.GetBytes(apiKey);
                    byte[] encrypted;
                    using (var aes = Aes.Create())
                    {
                        aes.KeySize = 256;
                        aes.Mode = CipherMode.CBC;
                        aes.Padding = PaddingMode.PKCS7;
                        aes.Key = encryptionKey;
                        aes.IV = iv;
                        // PKCS7 always adds 1 to 16 bytes. Both a 48-byte and a 51-byte key become
                        // 64 bytes of ciphertext.
                        using (var encryptor = aes.CreateEncryptor())
                            encrypted = encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);
                    }
                    using (var stream = new MemoryStream())
                    using (var writer = new BinaryWriter(stream))
                    {
                        // Layout by offset: marker 0–7, iterations 8–11, salt 12–43, IV 44–59,
                        // ciphertext length 60–63, then ciphertext from 64, and finally the
                        // 32-byte tag. Decrypt reads exactly these offsets. A 64-byte ciphertext
                        // gives a 160-byte envelope.
                        writer.Write(Magic);
                        writer.Write(Iterations);
                        writer.Write(salt);
                        writer.Write(iv);
                        writer.Write(encrypted.Length);
                        writer.Write(encrypted);
                        writer.Flush();
                        // The tag covers every header byte as well as the ciphertext, so an
                        // altered iteration count, salt, IV or length also fails authentication.
                        byte[] unauthenticated = stream.ToArray();
                        using (var hmac = new HMACSHA256(macKey))
                            writer.Write(hmac.ComputeHash(unauthenticated));
                        writer.Flush();
                        return stream.ToArray();
                    }
                }
                finally
                {
                    // Keys and plaintext are zeroed on every exit. The returned envelope is
                    // cleared by Save after use.
                    Clear(derived);
                    Clear(encryptionKey);
                    Clear(macKey);
                    Clear(plaintext);
                }
            }

            private static string Decrypt(byte[] envelope, string password)
            {
                // Minimum is 112 bytes: 8 marker, 4 iterations, 32 salt, 16 IV, 4 length, one
                // 16-byte block and the 32 tag bytes. These cheap checks run before the costly key
                // derivation.
                if (envelope == null || envelope.Length < Magic.Length + 4 + SaltLength
                    + IvLength + 4 + 16 + TagLength || envelope.Length > MaximumFileLength)
                    throw new CryptographicException(UnlockError);
                for (int index = 0; index < Magic.Length; index++)
                    if (envelope[index] != Magic[index]) throw new CryptographicException(UnlockError);
                if (BitConverter.ToInt32(envelope, 8) != Iterations)
                    throw new CryptographicException(UnlockError);
                int encryptedLength = BitConverter.ToInt32(envelope, 60);
                // The ciphertext must be whole AES blocks and exactly fill the space between
                // offset 64 and the tag. For a 160-byte envelope that is 160 − 64 − 32 = 64.
                if (encryptedLength < IvLength || encryptedLength % IvLength != 0
                    || encryptedLength != envelope.Length - 64 - TagLength)
                    throw new CryptographicException(UnlockError);

                byte[] derived = null;
                byte[] encryptionKey = null;
                byte[] macKey = null;
                byte[] plaintext = null;
                try
                {
                    // The stored salt reproduces the same keys that were derived at save time.
                    derived = Derive(password, Slice(envelope, 12, SaltLength));
                    encryptionKey = Slice(derived, 0, 32);
                    macKey = Slice(derived, 32, 32);
                    byte[] expected;
                    using (var hmac = new HMACSHA256(macKey))
                        expected = hmac.ComputeHash(envelope, 0, envelope.Length - TagLength);
                    // OR-ing the XOR of all 32 byte pairs compares the whole tag without stopping
                    // at the first mismatch. Decryption only starts once the tag matches.
                    int difference = 0;
                    for (int index = 0; index < TagLength; index++)
                        difference |= expected[index] ^ envelope[envelope.Length - TagLength + index];
                    if (difference != 0) throw new CryptographicException(UnlockError);

                    using (var aes = Aes.Create())
                    {
                        aes.KeySize = 256;
                        aes.Mode = CipherMode.CBC;
                        aes.Padding = PaddingMode.PKCS7;
                        aes.Key = encryptionKey;
                        aes.IV = Slice(envelope, 44, IvLength);
                        using (var decryptor = aes.CreateDecryptor())
                            plaintext = decryptor.TransformFinalBlock(
                                envelope, 64, encryptedLength);
                    }
                    // Strict decoding plus revalidation means a plaintext that is not a
                    // well-formed key fails. The ArgumentException handler below turns that into
                    // UnlockError.
                    string apiKey = StrictUtf8.GetString(plaintext);
                    ValidateApiKey(apiKey);
                    return apiKey;
                }
                catch (ArgumentException) { throw new CryptographicException(UnlockError); }
                finally { Clear(derived); Clear(encryptionKey); Clear(macKey); Clear(plaintext); }
            }

            private static byte[] Derive(string password, byte[] salt)
            {
                using (var kdf = new Rfc2898DeriveBytes(
                    password, salt, Iterations, HashAlgorithmName.SHA256))
                    return kdf.GetBytes(64);
            }

            private static byte[] Slice(byte[] source, int offset, int length)
            {
                byte[] result = new byte[length];
                Buffer.BlockCopy(source, offset, result, 0, length);
                return result;
            }

            /// <summary>
            /// Zeroes in place. Null is ignored, so finally blocks can clear arrays that were never
            /// assigned.
            /// </summary>
            private static void Clear(byte[] bytes)
            {
                if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
            }
        }
    }
