/*
 * Edits one encryption key entry, identified by an id: the user picks an encryption type and
 * enters or generates a hex key, and GetKeyByteArray turns that key into bytes.
 */
using System;
using System.Linq;
using BadgeMakerDesign;
using MVVM;
using System.Windows;

namespace BadgeMakerDesignUI.Windows
{
	class EncryptionKeyViewModel : ViewModelBase
	{
		private BadgeMakerDesign.EncryptionType[] _availableEncryptionTypes;
		private BadgeMakerDesign.EncryptionType _encryptionType;
		private string _encryptionKey;
		private int _id;

		[Command]
		public void GenerateKeyCommand()
		{
			var bytes = new byte[16];
			new Org.BouncyCastle.Security.SecureRandom().NextBytes(bytes);
			// 16 random bytes become 32 uppercase hex characters, two per byte.
			this.EncryptionKey = String.Join("", bytes.Select(b => b.ToString("X2")));
		}

		public BadgeMakerDesign.EncryptionType[] AvailableEncryptionTypes
		{
			get { return this._availableEncryptionTypes; }
			set { this._availableEncryptionTypes = value; RaisePropertyChanged("AvailableEncryptionTypes"); }
		}

		public BadgeMakerDesign.EncryptionType EncryptionType
		{
			get { return this._encryptionType; }
			set { this._encryptionType = value; RaisePropertyChanged("EncryptionType"); }
		}

		public string EncryptionKey
		{
			get { return this._encryptionKey; }
			set { this._encryptionKey = value; RaisePropertyChanged("EncryptionKey"); }
		}

		public int ID
		{
			get { return this._id; }
		}

		public EncryptionKeyViewModel(int id)
		{
			// Offers every value of the EncryptionType enum as a choice.
			this.AvailableEncryptionTypes = (EncryptionType[])Enum.GetValues(typeof(EncryptionType));
			this._id = id;
		}

		public byte[] GetKeyByteArray()
		{
			if (String.IsNullOrEmpty(this.EncryptionKey))
				return new byte[0];

			// Odd lengths round up: "ABC" gives two bytes, 0xAB and 0x0C, because the last chunk
			// is the single digit "C"; any non-hex character makes byte.Parse throw.
			var result = new byte[(this.EncryptionKey.Length + 1) / 2];
			for (var i = 0; i < this.EncryptionKey.Length; i += 2)
			{
				result[i / 2] = byte.Parse(this.EncryptionKey.Substring(i, Math.Min(2, this.EncryptionKey.Length - i)), System.Globalization.NumberStyles.HexNumber);
			}
			return result;
		}
	}
}
