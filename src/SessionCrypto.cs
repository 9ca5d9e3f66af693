/*
 * Encrypts whole envelopes end to end for one session. Each side creates an instance holding a
 * fresh P-256 key pair, sends GetPublicKey to the peer, and passes the peer's key to
 * DeriveSharedKey; only after that can EncryptEnvelope and DecryptEnvelope run. The AES-256-GCM
 * key comes from the raw ECDH agreement passed through HKDF-SHA256. Encrypted payloads are laid
 * out as a 12-byte nonce, a 16-byte tag, then the ciphertext.
 */
using System;
using System.Security.Cryptography;
using MessagePack;

namespace BraviNia.Shared
{
    public sealed class SessionCrypto : IDisposable
    {
        /// <summary>
        /// Twelve-byte nonce and 16-byte tag are the AES-GCM standard sizes; a 32-byte key selects
        /// AES-256.
        /// </summary>
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private const int KeySize = 32;

        private ECDiffieHellman? _ecdh;
        private byte[]? _aesKey;

        /// <summary>
        /// True only between a successful DeriveSharedKey and Dispose.
        /// </summary>
        public bool IsReady => _aesKey != null;

        public SessionCrypto()
        {
            _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        }

        public byte[] GetPublicKey()
        {
            ObjectDisposedException.ThrowIf(_ecdh == null, this);
            return _ecdh.ExportSubjectPublicKeyInfo();
        }

        public void DeriveSharedKey(byte[] peerPublicKeyBytes)
        {
            ObjectDisposedException.ThrowIf(_ecdh == null, this);
            using var peerKey = ECDiffieHellman.Create();
            // Expects SubjectPublicKeyInfo bytes as produced by the peer's GetPublicKey; malformed
            // input throws before any key is stored.
            peerKey.ImportSubjectPublicKeyInfo(peerPublicKeyBytes, out _);

            var secretAgreement = _ecdh.DeriveRawSecretAgreement(peerKey.PublicKey);

            // Protocol label used as HKDF info
            var label = "BraviNia-E2EE-v1"u8.ToArray();
            // Both peers must use the same label and null salt, otherwise their keys differ and
            // every decryption fails authentication. Calling this again replaces the key.
            _aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, secretAgreement, KeySize, salt: null, info: label);

            CryptographicOperations.ZeroMemory(secretAgreement);
        }

        public Envelope EncryptEnvelope(Envelope innerEnvelope)
        {
            if (_aesKey == null) throw new InvalidOperationException("Session key has not been derived yet.");

            var plaintext = MessagePackSerializer.Serialize(innerEnvelope);
            // For a 100-byte plaintext the buffer is 128 bytes: 0–11 nonce, 12–27 tag, 28–127
            // ciphertext.
            var combined = new byte[NonceSize + TagSize + plaintext.Length];

            var nonce = combined.AsSpan(0, NonceSize);
            var tag = combined.AsSpan(NonceSize, TagSize);
            var ciphertext = combined.AsSpan(NonceSize + TagSize);

            // A fresh random nonce per message, because GCM must never reuse a nonce under the
            // same key.
            RandomNumberGenerator.Fill(nonce);

            using var aes = new AesGcm(_aesKey, TagSize);
            aes.Encrypt(nonce, plaintext, ciphertext, tag);

            // Session code and permissions are copied outside the ciphertext, so they stay
            // readable in the outer envelope.
            return new Envelope
            {
                Type = MessageType.EncryptedPayload,
                SessionCode = innerEnvelope.SessionCode,
                Permissions = innerEnvelope.Permissions,
                Payload = combined
            };
        }

        public Envelope DecryptEnvelope(Envelope encryptedEnvelope)
        {
            if (_aesKey == null) throw new InvalidOperationException("Session key has not been derived yet.");
            if (encryptedEnvelope.Type != MessageType.EncryptedPayload || encryptedEnvelope.Payload == null)
                throw new ArgumentException("Invalid encrypted envelope.", nameof(encryptedEnvelope));

            var combinedData = (ReadOnlySpan<byte>)encryptedEnvelope.Payload;

            // Anything under 28 bytes cannot hold nonce and tag; exactly 28 means an empty
            // plaintext.
            if (combinedData.Length < NonceSize + TagSize)
                throw new CryptographicException("Encrypted payload is truncated.");

            var nonce = combinedData.Slice(0, NonceSize);
            var tag = combinedData.Slice(NonceSize, TagSize);
            var ciphertext = combinedData.Slice(NonceSize + TagSize);

            var plaintext = new byte[ciphertext.Length];

            using var aes = new AesGcm(_aesKey, TagSize);
            // Throws a CryptographicException when the tag does not verify, such as altered data
            // or a different key, so no plaintext is returned.
            aes.Decrypt(nonce, ciphertext, tag, plaintext);

            return MessagePackSerializer.Deserialize<Envelope>(plaintext);
        }

        public void Dispose()
        {
            // Safe to call twice, since both fields are nulled after release.
            _ecdh?.Dispose();
            _ecdh = null;
            if (_aesKey != null)
            {
                CryptographicOperations.ZeroMemory(_aesKey);
                _aesKey = null;
            }
        }
    }
}
