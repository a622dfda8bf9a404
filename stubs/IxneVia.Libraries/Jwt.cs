// Stand-in for the maker's IxneVia.Client.CommonUtils.JWT: RS256 tokens checked with System.Security.Cryptography.
// Every failure (malformed token, missing or bad key, bad signature) throws TokenVerficationException.
using System;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace IxneVia.Client.CommonUtils.JWT
{
	public interface IPublicKey
	{
		string PublicKey { get; }
	}

	public class RSAPublicKey : IPublicKey
	{
		readonly RSA _rsa = RSA.Create();

		public RSAPublicKey(string pem)
		{
			_rsa.ImportFromPem(pem);
			PublicKey = pem;
		}

		public string PublicKey { get; }

		internal bool Verify(byte[] data, byte[] signature)
		{
			return _rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		}
	}

	public class TokenVerficationException : Exception
	{
		public TokenVerficationException(string message, Exception inner = null) : base(message, inner)
		{
		}
	}

	public class JwtToken
	{
		JwtToken(string payload)
		{
			Payload = payload;
		}

		public string Payload { get; }

		public static JwtToken Create(string token, IPublicKey key)
		{
			if (!(key is RSAPublicKey rsaKey))
			{
				throw new TokenVerficationException("No RSA public key to verify the token");
			}

			string[] parts = token?.Split('.');
			if (parts == null || parts.Length != 3)
			{
				throw new TokenVerficationException("Malformed token");
			}

			try
			{
				if (!rsaKey.Verify(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2])))
				{
					throw new TokenVerficationException("Bad token signature");
				}
				return new JwtToken(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])));
			}
			catch (Exception e) when (e is FormatException || e is CryptographicException)
			{
				throw new TokenVerficationException("Malformed token", e);
			}
		}

		public static JwtToken Create(string token, string publicKey, out IPublicKey key)
		{
			if (string.IsNullOrEmpty(publicKey))
			{
				throw new TokenVerficationException("No public key to verify the token");
			}

			try
			{
				key = new RSAPublicKey(publicKey);
			}
			catch (Exception e) when (e is ArgumentException || e is CryptographicException)
			{
				throw new TokenVerficationException("Invalid public key", e);
			}
			return Create(token, key);
		}
	}
}
