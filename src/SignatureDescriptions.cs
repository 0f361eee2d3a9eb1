/*
 * SignatureDescription subclasses that each name a key type and a digest type, and create the
 * formatter that signs a hash and the deformatter that checks one. The RSA family passes its key
 * through PrepareKey before wrapping it in RSAPKCS1SignatureFormatter or
 * RSAPKCS1SignatureDeformatter. The Managed family overrides PrepareKey to reopen a CryptoAPI key
 * under the AES-capable provider, while the Sinam class keeps the key as given. The ECDSA family
 * wraps ECDsa.SignHash and ECDsa.VerifyHash. Leaf classes only choose the hash.
 */
using System;
using System.Security.Cryptography;

namespace MiteRel
{
    // PKCS#1 v1.5 RSA signatures with the hash that the subclass names
    public abstract class RSAPKCS1SignatureDescription : SignatureDescription
    {
        /// <summary>
        /// The hash name is handed to SetHashAlgorithm on each formatter and deformatter, which
        /// need it to pick the hash OID written into the PKCS#1 v1.5 DigestInfo.
        /// </summary>
        private readonly string hashName;

        protected RSAPKCS1SignatureDescription(string hashName, Type digest)
        {
            this.hashName = hashName;
            // SignatureDescription.CreateDigest builds the hash from DigestAlgorithm through
            // CryptoConfig, so the digest type and hashName must name the same hash, or the
            // DigestInfo would not match the bytes hashed.
            KeyAlgorithm = typeof(RSA).FullName;
            DigestAlgorithm = digest.FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }

        /// <summary>
        /// This is the hook for the key before it is wrapped; here the key passes through
        /// unchanged, and subclasses may swap it for another handle.
        /// </summary>
        protected virtual AsymmetricAlgorithm PrepareKey(AsymmetricAlgorithm key)
        {
            return key;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(PrepareKey(key));
            formatter.SetHashAlgorithm(hashName);
            return formatter;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            RSAPKCS1SignatureDeformatter deformatter = new RSAPKCS1SignatureDeformatter(PrepareKey(key));
            deformatter.SetHashAlgorithm(hashName);
            return deformatter;
        }
    }

    /// <summary>
    /// SHA-512 with the key used exactly as given, without the provider switch of
    /// ManagedSHA512SignatureDescription.
    /// </summary>
    public class RSAPKCS1SHA512SignatureDescriptionSinam : RSAPKCS1SignatureDescription
    {
        public RSAPKCS1SHA512SignatureDescriptionSinam() : base("SHA512", typeof(SHA512Managed)) { }
    }

    // The "Microsoft Strong Cryptographic Provider" cannot hash SHA-2: its key is used through the AES provider instead.
    public abstract class ManagedRSASignatureDescription : RSAPKCS1SignatureDescription
    {
        protected ManagedRSASignatureDescription(string hashName, Type digest) : base(hashName, digest) { }

        protected override AsymmetricAlgorithm PrepareKey(AsymmetricAlgorithm key)
        {
            RSACryptoServiceProvider csp = key as RSACryptoServiceProvider;
            // Keys that are not CryptoAPI providers, such as CNG keys, are used as they are.
            if (csp == null) return key;

            // A public-only key has no container to reopen, so its modulus and exponent are copied
            // into a new in-memory provider, which is enough for verifying.
            if (csp.PublicOnly)
            {
                RSACryptoServiceProvider publicKey = new RSACryptoServiceProvider();
                publicKey.ImportParameters(csp.ExportParameters(false));
                return publicKey;
            }

            CspKeyContainerInfo info = csp.CspKeyContainerInfo;
            // Reopens the same key container, key number and machine or user store under provider
            // type 24, the RSA and AES provider, which can hash SHA-256 and SHA-512.
            // UseExistingKey makes the constructor throw if the container is gone, instead of
            // creating a fresh key.
            CspParameters parameters = new CspParameters(24, "Microsoft Enhanced RSA and AES Cryptographic Provider", info.KeyContainerName);
            parameters.KeyNumber = (int)info.KeyNumber;
            parameters.Flags = CspProviderFlags.UseExistingKey | (info.MachineKeyStore ? CspProviderFlags.UseMachineKeyStore : CspProviderFlags.NoFlags);
            return new RSACryptoServiceProvider(parameters);
        }
    }

    public class ManagedSHA256SignatureDescription : ManagedRSASignatureDescription
    {
        public ManagedSHA256SignatureDescription() : base("SHA256", typeof(SHA256Managed)) { }
    }

    public class ManagedSHA512SignatureDescription : ManagedRSASignatureDescription
    {
        public ManagedSHA512SignatureDescription() : base("SHA512", typeof(SHA512Managed)) { }
    }

    // ECDSA signatures (r || s, as XML-DSig has them) with the hash that the subclass names
    public abstract class ECDsaSignatureDescription : SignatureDescription
    {
        protected ECDsaSignatureDescription(Type digest)
        {
            KeyAlgorithm = typeof(ECDsa).FullName;
            DigestAlgorithm = digest.FullName;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            return new ECDsaSignatureFormatter(key);
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            return new ECDsaSignatureDeformatter(key);
        }

        private class ECDsaSignatureFormatter : AsymmetricSignatureFormatter
        {
            private ECDsa key;

            public ECDsaSignatureFormatter(AsymmetricAlgorithm key) { SetKey(key); }

            /// <summary>
            /// A key that is not ECDsa makes this cast throw InvalidCastException.
            /// </summary>
            public override void SetKey(AsymmetricAlgorithm key) { this.key = (ECDsa)key; }

            /// <summary>
            /// The hash name is ignored: ECDsa signs the digest bytes as given, so only the digest
            /// type from the constructor picks the hash.
            /// </summary>
            public override void SetHashAlgorithm(string strName) { }

            public override byte[] CreateSignature(byte[] rgbHash) { return key.SignHash(rgbHash); }
        }

        private class ECDsaSignatureDeformatter : AsymmetricSignatureDeformatter
        {
            private ECDsa key;

            public ECDsaSignatureDeformatter(AsymmetricAlgorithm key) { SetKey(key); }

            public override void SetKey(AsymmetricAlgorithm key) { this.key = (ECDsa)key; }

            public override void SetHashAlgorithm(string strName) { }

            public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature) { return key.VerifyHash(rgbHash, rgbSignature); }
        }
    }

    public class ECDsaSHA1SignatureDescription : ECDsaSignatureDescription
    {
        public ECDsaSHA1SignatureDescription() : base(typeof(SHA1Managed)) { }
    }

    public class ECDsaP256SHA256SignatureDescription : ECDsaSignatureDescription
    {
        public ECDsaP256SHA256SignatureDescription() : base(typeof(SHA256Managed)) { }
    }

    /// <summary>
    /// This sets SHA-512 as the digest only; the curve is whatever the key brings.
    /// </summary>
    public class ECDsaP512SHA512SignatureDescription : ECDsaSignatureDescription
    {
        public ECDsaP512SHA512SignatureDescription() : base(typeof(SHA512Managed)) { }
    }
}
