namespace BadgeMakerDesign
{
	/// <summary>
	/// Card encryption types that take a 16-byte key.
	/// </summary>
	public enum EncryptionType
	{
		AES128,
		TripleDES2Key,
		MifareDESFireAES
	}
}
