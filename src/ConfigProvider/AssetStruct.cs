/*
 * Converts between a configuration's list of image and font assets and one binary blob, and
 * between bitmaps and packed pixel data. The static getBytes writes a file header, a version, a
 * size placeholder, one record per asset through the instance getBytes, and a footer, then patches
 * the total length in. The static setBytes checks header, version, length and footer, then reads
 * records with the instance setBytes, which shares its position cursor. createAsset packs a bitmap
 * into one of four pixel formats and toBitmap unpacks them, keeping its last result per colour
 * pair; getChar and getString draw text from a font asset. Asset ids are 1-based indexes into
 * Program.activeConfig.Assets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace EvriNor.ConfigProvider {
	public class AssetStruct {
		/// <summary>
		/// Marker written in front of every asset record and required at the start of each record
		/// on load.
		/// </summary>
		private static readonly byte[] TYPE_ASSET_0001_START = new byte[] { 0x0B, 0x0C, 0xFF, 0xFA };

		public AssetType Type { get; set; }
		public string Name { get; set; }
		/// <summary>
		/// Byte count of Data as stored in the record; the loader reads exactly this many bytes, so
		/// it must match Data.Length when saving.
		/// </summary>
		public uint Size { get; set; }
		public ushort Width { get; set; }
		public ushort Height { get; set; }
		public byte[] Data { get; set; }

		/// <summary>
		/// Start marker of the whole blob; the loader checks it before anything else.
		/// </summary>
		private static readonly byte[] TYPE_ASSETFILE_0001_START = new byte[] { 0x53, 0x57, 0x43, 0x41 };
		/// <summary>
		/// End marker; the loader requires the last four bytes of the array to equal it, and record
		/// parsing stops before it.
		/// </summary>
		private static readonly byte[] TYPE_ASSETFILE_0001_END = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };

		/// <summary>
		/// Returns null as soon as any asset's record writer reports failure.
		/// </summary>
		public static byte[] getBytes(ConfigMain config) {
			List<byte> bytes = new List<byte>();
			bytes.AddRange(TYPE_ASSETFILE_0001_START);

			bytes.AddRange(BitConverter.GetBytes((ushort)1));//Version

			// Four-byte placeholder at offsets 6 to 9 (4 marker bytes plus 2 version bytes),
			// overwritten once the final length is known.
			bytes.AddRange(new byte[4]); //Size

			foreach (var asset in config.Assets) {
				if (!asset.getBytes(ref bytes))
					return null;
			}

			bytes.AddRange(TYPE_ASSETFILE_0001_END);

			// The length covers everything, header and footer included; with no assets it is 4 + 2
			// + 4 + 4 = 14.
			var size = BitConverter.GetBytes((uint)bytes.Count);
			bytes[6] = size[0];
			bytes[7] = size[1];
			bytes[8] = size[2];
			bytes[9] = size[3];

			return bytes.ToArray();
		}

		/// <summary>
		/// Appends one record: marker, one type byte, the name as encoded by
		/// DataTypes.getConfigString, Size, Width, Height, 16 zero bytes, then Data. The instance
		/// setBytes reads the same layout back.
		/// </summary>
		public bool getBytes(ref List<byte> bytes) {
			bytes.AddRange(TYPE_ASSET_0001_START);

			bytes.Add((byte)Type);
			bytes.AddRange(DataTypes.getConfigString(Name));

			bytes.AddRange(BitConverter.GetBytes(Size));

			bytes.AddRange(BitConverter.GetBytes(Width));
			bytes.AddRange(BitConverter.GetBytes(Height));

			// Sixteen zero bytes that the reader skips without looking at them.
			bytes.AddRange(new byte[16]);
			bytes.AddRange(Data);

            return true;
		}

		/// <summary>
		/// Clears config.Assets first, so a failed load leaves only the assets read before the
		/// error. Checks run in order: header, version 1, stored length equal to the array length,
		/// footer.
		/// </summary>
		public static bool setBytes(byte[] bytes, ref ConfigMain config, out string errorText) {
			int pos = 0;

			config.Assets.Clear();

			if (!DataTypes.checkSettingsHeader(bytes, ref pos, TYPE_ASSETFILE_0001_START)) {
				errorText = "Wrong asset file header";
				return false;
			}

			ushort version = DataTypes.getConfigUint16(bytes, ref pos);
			if (version != 1) {
				errorText = "Unsupported asset file version: " + version;
				return false;
			}

			uint size = DataTypes.getConfigUint32(bytes, ref pos);
			if (size != bytes.Length) {
				errorText = "Asset file size mismatch: expected " + size + ", got " + bytes.Length;
				return false;
			}

			if (!(bytes[bytes.Length - 4] == TYPE_ASSETFILE_0001_END[0] &&
				bytes[bytes.Length - 3] == TYPE_ASSETFILE_0001_END[1] &&
				bytes[bytes.Length - 2] == TYPE_ASSETFILE_0001_END[2] &&
				bytes[bytes.Length - 1] == TYPE_ASSETFILE_0001_END[3])) {
				errorText = "Wrong asset file footer";
				return false;
			}

			// Each record advances pos; the loop ends when pos reaches the four footer bytes.
			while (pos < bytes.Length - 4) {
				var asset = new AssetStruct();
				if (!asset.setBytes(bytes, ref pos, out errorText)) {
					// Replaces the record's own error text with one naming the asset that failed.
					errorText = "Error loading asset: " + asset.Name;
					return false;
				}
				config.Assets.Add(asset);
			}

			errorText = "";
			return true;
		}

		/// <summary>
		/// Reads one record starting at pos and leaves pos just past its data.
		/// </summary>
		public bool setBytes(byte[] data, ref int pos, out string errorText) {
			if (!DataTypes.checkSettingsHeader(data, ref pos, TYPE_ASSET_0001_START)) {
				errorText = "Wrong setting header";
				return false;
			}

			Type = (AssetType)data[pos++];
			Name = DataTypes.getStringFromConfig(data, ref pos);
			Size = DataTypes.getConfigUint32(data, ref pos);
			Width = DataTypes.getConfigUint16(data, ref pos);
			Height = DataTypes.getConfigUint16(data, ref pos);
			// Skips the 16 bytes written as zeros by getBytes.
			pos += 16;

			// Rejects a cursor past the end or a Size larger than what remains; with 100 bytes and
			// pos at 90, Size 12 fails because only 10 remain.
			if (pos > data.Length || Size > (uint)(data.Length - pos)) {
				errorText = "Asset data size exceeds file length";
				return false;
			}

            //Copy data
            Data = new byte[Size];
            Array.Copy(data, pos, Data, 0, Size);
			pos += (int)Size;

			errorText = "";
			return true;
		}

		/// <summary>
		/// Id 0 means no asset and gives an empty string, an id above the count gives "INVALID",
		/// and otherwise id 1 maps to Assets[0].
		/// </summary>
		public static string getAssetNameById(ushort assetId) {
			if (assetId == 0)
				return "";

			if (assetId > Program.activeConfig.Assets.Count)
				return "INVALID";

			return Program.activeConfig.Assets[assetId - 1].Name;
		}

		/// <summary>
		/// Same id mapping as getAssetNameById, but returns null for 0 or an id out of range.
		/// </summary>
		public static AssetStruct? getAssetById(ushort assetId) {
			if (assetId == 0)
				return null;

			if (assetId > Program.activeConfig.Assets.Count)
				return null;

			return Program.activeConfig.Assets[assetId - 1];
		}

		/// <summary>
		/// Row-major from the top-left, three bytes per pixel in R, G, B order, alpha dropped.
		/// </summary>
		private static byte[] get8R8G8B(Bitmap bmp) {
			List<byte> bytes = new List<byte>();
			for (int y = 0; y < bmp.Height; y++) {
				for (int x = 0; x < bmp.Width; x++) {
					var pixel = bmp.GetPixel(x, y);
					bytes.Add(pixel.R);
					bytes.Add(pixel.G);
					bytes.Add(pixel.B);
				}
			}
			return bytes.ToArray();
		}

		/// <summary>
		/// RGB565: red's top 5 bits go to bits 15-11, green's top 6 to bits 10-5, blue's top 5 to
		/// bits 4-0; pure red gives 0xF800, written as two bytes in BitConverter order.
		/// </summary>
		private static byte[] get5R6G5B(Bitmap bmp) {
			List<byte> bytes = new List<byte>();
			for (int y = 0; y < bmp.Height; y++) {
				for (int x = 0; x < bmp.Width; x++) {
					var pixel = bmp.GetPixel(x, y);
					var color = (ushort)(((pixel.R & 0xF8) << 8) | ((pixel.G & 0xFC) << 3) | ((pixel.B & 0xF8) >> 3));
					bytes.AddRange(BitConverter.GetBytes(color));
				}
			}
			return bytes.ToArray();
		}

		/// <summary>
		/// Red's top 2 bits go to bits 7-6, green's top 3 to bits 5-3, blue's top 3 to bits 2-0;
		/// white gives 0xC0 | 0x38 | 0x07 = 0xFF.
		/// </summary>
		private static byte[] get2R3G3B(Bitmap bmp) {
			List<byte> bytes = new List<byte>();
			for (int y = 0; y < bmp.Height; y++) {
				for (int x = 0; x < bmp.Width; x++) {
					var pixel = bmp.GetPixel(x, y);
					var color = (byte)((pixel.R & 0b11000000) | ((pixel.G & 0b11100000) >> 2) | ((pixel.B & 0b11100000) >> 5));
					bytes.Add(color);
				}
			}
			return bytes.ToArray();
		}

		/// <summary>
		/// One bit per pixel, most significant bit first, with no padding at row ends. A pixel
		/// whose integer channel average is 127 or more sets its bit; 10 pixels give two bytes, the
		/// second using only its top two bits.
		/// </summary>
		private static byte[] get1Bit(Bitmap bmp) {
			List<byte> bytes = new List<byte>();
			byte currentByte = 0;
			int bitPosition = 7;

			for (int y = 0; y < bmp.Height; y++) {
				for (int x = 0; x < bmp.Width; x++) {
					var pixel = bmp.GetPixel(x, y);
					// Convert to grayscale and threshold
					bool isWhite = ((pixel.R + pixel.G + pixel.B) / 3) >= 127;
					
					if (isWhite) {
						currentByte |= (byte)(1 << bitPosition);
					}
					
					bitPosition--;
					
					// Move to next byte when we've filled 8 bits
					if (bitPosition < 0) {
						bytes.Add(currentByte);
						currentByte = 0;
						bitPosition = 7;
					}
				}
			}
			
			// Add remaining bits if the pixel count is not a multiple of 8
			if (bitPosition != 7) {
				bytes.Add(currentByte);
			}
			
			return bytes.ToArray();
		}

		/// <summary>
		/// Keeps letters, digits, '_', '-' and spaces, turns spaces into underscores and cuts to
		/// maxLength; "My logo!" becomes "My_logo", and input with nothing left becomes "unnamed".
		/// </summary>
		private static string sanitizeName(string name, int maxLength = 30) {
			if (string.IsNullOrWhiteSpace(name))
				return "unnamed";
				
			// Remove invalid characters for zip compatibility
			var sanitized = new string(name.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == ' ').ToArray());
			
			// Replace spaces with underscores for better compatibility
			sanitized = sanitized.Replace(' ', '_');
			
			// Truncate to maximum length
			if (sanitized.Length > maxLength)
				sanitized = sanitized.Substring(0, maxLength);
				
			// Ensure it's not empty after sanitization
			if (string.IsNullOrWhiteSpace(sanitized))
				sanitized = "unnamed";
				
			return sanitized;
		}

		/// <summary>
		/// Fonts and any other type throw here; for the four image types, Size is taken from the
		/// packed data's length.
		/// </summary>
		public static AssetStruct createAsset(Bitmap bmp, AssetType type, string name) {
			AssetStruct asset = new AssetStruct();
			asset.Type = type;
			asset.Name = sanitizeName(name);

			if (type == AssetType.Image24Bit) {
				asset.Width = (ushort)bmp.Width;
				asset.Height = (ushort)bmp.Height;
				asset.Data = get8R8G8B(bmp);
				asset.Size = (uint)asset.Data.Length;
			} else if (type == AssetType.Image16Bit) {
				asset.Width = (ushort)bmp.Width;
				asset.Height = (ushort)bmp.Height;
				asset.Data = get5R6G5B(bmp);
				asset.Size = (uint)asset.Data.Length;
			} else if (type == AssetType.Image8Bit) {
				asset.Width = (ushort)bmp.Width;
				asset.Height = (ushort)bmp.Height;
				asset.Data = get2R3G3B(bmp);
				asset.Size = (uint)asset.Data.Length;
			} else if (type == AssetType.ImageBW1Bit) {
				asset.Width = (ushort)bmp.Width;
				asset.Height = (ushort)bmp.Height;
				asset.Data = get1Bit(bmp);
				asset.Size = (uint)asset.Data.Length;
			} else {
				throw new NotImplementedException("Asset type not implemented!");
			}

			return asset;
		}

		/// <summary>
		/// Font Data begins with a table of ushort offsets, one per character from 33 to 126. Each
		/// offset points at a width byte followed by, per column, one byte for every 8 rows. Space
		/// and characters outside 33-126 return a Width x Height block of the secondary colour.
		/// </summary>
		public Bitmap getChar(char character, uint PrimaryColor = 0xFFFFFFFF, uint SecondaryColor = 0xFF000000) {
			byte a1 = (byte)((PrimaryColor >> 24) & 0xFF);
			byte r1 = (byte)((PrimaryColor >> 16) & 0xFF);
			byte g1 = (byte)((PrimaryColor >> 8) & 0xFF);
			byte b1 = (byte)((PrimaryColor >> 0) & 0xFF);
			Color primary = Color.FromArgb(a1, r1, g1, b1);

			byte a2 = (byte)((SecondaryColor >> 24) & 0xFF);
			byte r2 = (byte)((SecondaryColor >> 16) & 0xFF);
			byte g2 = (byte)((SecondaryColor >> 8) & 0xFF);
			byte b2 = (byte)((SecondaryColor >> 0) & 0xFF);
			Color secondary = Color.FromArgb(a2, r2, g2, b2);

			Bitmap bitmap = new Bitmap(Width, Height);
			Graphics gfx = Graphics.FromImage(bitmap);

			gfx.Clear(secondary);
			gfx.Dispose();

			// The check runs after the blank bitmap is made, so the exception comes only once that
			// bitmap exists.
			if (Type != AssetType.AsciiFont)
				throw new Exception("Asset is not a font!");

			if (character == 32)
				return bitmap;

			if (character < 33 || character > 126) //Not a valid character
				return bitmap;
						   
            // 'A' (65) gives index 32, so its offset is read from Data[64] and Data[65].
            int charX = character - 33;
            
            uint charPos = BitConverter.ToUInt16(Data, charX * 2);
            // charPos moves past the width byte to the first column's bytes.
            byte charWidth = Data[charPos++];
            
            bitmap.Dispose();
            // One column wider than the glyph; the last column is never set and serves as spacing
            // between characters.
            Bitmap newBitmap = new Bitmap(charWidth + 1, Height);
            
            for (int x = 0; x < charWidth; x++) {
                // Steps through bands of 8 rows, one byte each; for Height 12 each column uses two
                // bytes, the second using only its top four bits.
                for (int y = 0; y < Height; y += 8) {
                    byte columnByte = Data[charPos++];

                    for (int b = 0; b < 8 && y + b < Height; b++) {
                        // The most significant bit is the topmost row of the band.
                        if ((columnByte & (0b10000000 >> b)) != 0) {
                            newBitmap.SetPixel(x, y + b, primary);
                        } else {
                            newBitmap.SetPixel(x, y + b, secondary);
                        }
                    }
                }
            }

			return newBitmap;
		}

		/// <summary>
		/// For a non-font asset this returns a blank bitmap in the secondary colour, (Width + 1)
		/// per character wide.
		/// </summary>
		public Bitmap getString(string text, uint PrimaryColor = 0xFFFFFFFF, uint SecondaryColor = 0xFF000000) {
			byte a2 = (byte)((SecondaryColor >> 24) & 0xFF);
			byte r2 = (byte)((SecondaryColor >> 16) & 0xFF);
			byte g2 = (byte)((SecondaryColor >> 8) & 0xFF);
			byte b2 = (byte)((SecondaryColor >> 0) & 0xFF);
			Color secondary = Color.FromArgb(a2, r2, g2, b2);

			// Width plus the spacing column per character is used as an upper bound. The result is
			// cropped to the real advance, xPos, below; an empty text gives one blank column, as a
			// bitmap can't have no width.
			Bitmap tempBitmap = new Bitmap(Math.Max(1, (Width + 1) * text.Length), Height);

			Graphics gfx = Graphics.FromImage(tempBitmap);
			gfx.Clear(secondary);

			if (Type != AssetType.AsciiFont) {
				gfx.Dispose();
				return tempBitmap;
			}



			int xPos = 0;

			for (int x = 0; x < text.Length; x++) {
				using Bitmap asciiChar = getChar(text[x], PrimaryColor, SecondaryColor);
				gfx.DrawImage(asciiChar, new Point(xPos, 0));
				// Each character advances by its own bitmap width, so spacing follows the glyph
				// widths rather than the font's Width.
				xPos += asciiChar.Width;
			}

			// Crops the oversized drawing surface to the width actually used.
			Bitmap returnBitmap = new Bitmap(Math.Max(1, xPos), Height);
			Graphics rgfx = Graphics.FromImage(returnBitmap);
			rgfx.DrawImage(tempBitmap, new Point(0, 0));
			rgfx.Dispose();

            gfx.Dispose();
			tempBitmap.Dispose();

			return returnBitmap;
		}

		/// <summary>
		/// Last image made by toBitmap and the two colours it was made with; only the four image
		/// types fill it.
		/// </summary>
		private Bitmap? cacheBitmap = null;
		private uint cachePrimaryColor = 0;
		private uint cacheSecondaryColor = 0;

		public Bitmap toBitmap(uint PrimaryColor = 0xFFFFFFFF, uint SecondaryColor = 0xFF000000) {
			bool cacheHit = true;

			if (cacheBitmap == null)
				cacheHit = false;

			if (cachePrimaryColor != PrimaryColor)
				cacheHit = false;

			if (cacheSecondaryColor != SecondaryColor)
				cacheHit = false;

			// Hands out a copy, so a caller disposing or drawing on the result leaves the cached
			// one intact.
			if (cacheHit)
				return new Bitmap(cacheBitmap);

			if (Type == AssetType.Image24Bit) {
				Bitmap bitmap = new Bitmap(Width, Height);

				int p = 0;
				for (int y = 0; y < Height; y++) {
					for (int x = 0; x < Width; x++) {
						byte r = Data[p++];
						byte g = Data[p++];
						byte b = Data[p++];
						bitmap.SetPixel(x, y, Color.FromArgb(r, g, b));
					}
				}

				cachePrimaryColor = PrimaryColor;
				cacheSecondaryColor = SecondaryColor;
				// The cache gets its own copy, separate from the bitmap returned.
				cacheBitmap = new Bitmap(bitmap);
				return bitmap;
			}

			if (Type == AssetType.Image16Bit) {
				Bitmap bitmap = new Bitmap(Width, Height);

				int p = 0;
				for (int y = 0; y < Height; y++) {
					for (int x = 0; x < Width; x++) {
						var pixel = BitConverter.ToUInt16(Data, p);
						p += 2;
						// Shifts the 5/6/5-bit fields back up with zero low bits, so a full 0x1F
						// red gives 248, not 255.
						byte r = (byte)((pixel >> 11) << 3);
						byte g = (byte)(((pixel >> 5) & 0x3F) << 2);
						byte b = (byte)((pixel & 0x1F) << 3);
						bitmap.SetPixel(x, y, Color.FromArgb(r, g, b));
					}
				}

				cachePrimaryColor = PrimaryColor;
				cacheSecondaryColor = SecondaryColor;
				cacheBitmap = new Bitmap(bitmap);
				return bitmap;
			}

			if (Type == AssetType.Image8Bit) {
				Bitmap bitmap = new Bitmap(Width, Height);

				int p = 0;
				for (int y = 0; y < Height; y++) {
					for (int x = 0; x < Width; x++) {
						var pixel = Data[p++];
						byte r = (byte)((pixel & 0b11000000) >> 6);
						byte g = (byte)((pixel & 0b00111000) >> 3);
						byte b = (byte)((pixel & 0b00000111) >> 0);
						// Repeats the 2-bit red value four times to fill 8 bits: 3 gives 0xFF and
						// 1 gives 0x55.
						byte r2 = (byte)((r << 6) | (r << 4) | (r << 2) | (r << 0));
						// The 3-bit value is repeated and then topped up with its upper two bits:
						// 7 gives 0xFF and 4 gives 0x92.
						byte g2 = (byte)((g << 5) | (g << 2) | ((g & 0b110) >> 1));
						byte b2 = (byte)((b << 5) | (b << 2) | ((b & 0b110) >> 1));
						bitmap.SetPixel(x, y, Color.FromArgb(r2, g2, b2));
					}
				}

				cachePrimaryColor = PrimaryColor;
				cacheSecondaryColor = SecondaryColor;
				cacheBitmap = new Bitmap(bitmap);
				return bitmap;
			}

			// Reads bits most significant first and carries across rows, matching the packing done
			// by get1Bit.
			if (Type == AssetType.ImageBW1Bit) {
				Bitmap bitmap = new Bitmap(Width, Height);

				int p = 0;
				int bitPosition = 7;
				
				// Extract colors from parameters (ARGB format)
				byte a1 = (byte)((PrimaryColor >> 24) & 0xFF);
				byte r1 = (byte)((PrimaryColor >> 16) & 0xFF);
				byte g1 = (byte)((PrimaryColor >> 8) & 0xFF);
				byte b1 = (byte)((PrimaryColor >> 0) & 0xFF);
				Color primary = Color.FromArgb(a1, r1, g1, b1);

				byte a2 = (byte)((SecondaryColor >> 24) & 0xFF);
				byte r2 = (byte)((SecondaryColor >> 16) & 0xFF);
				byte g2 = (byte)((SecondaryColor >> 8) & 0xFF);
				byte b2 = (byte)((SecondaryColor >> 0) & 0xFF);
				Color secondary = Color.FromArgb(a2, r2, g2, b2);
				
				for (int y = 0; y < Height; y++) {
					for (int x = 0; x < Width; x++) {
						// Extract bit value (1 = white/primary, 0 = black/secondary)
						bool isWhite = (Data[p] & (1 << bitPosition)) != 0;
						Color color = isWhite ? primary : secondary;
						
						bitmap.SetPixel(x, y, color);
						
						bitPosition--;
						if (bitPosition < 0) {
							p++;
							bitPosition = 7;
						}
					}
				}

				cachePrimaryColor = PrimaryColor;
				cacheSecondaryColor = SecondaryColor;
				cacheBitmap = new Bitmap(bitmap);
				return bitmap;
			}

			// Draws a fixed sample text the same way getString does; this result is not cached.
			if (Type == AssetType.AsciiFont) {
				string text = "ABC efg 123 !?+-.!";

				// Each glyph takes up to Width plus its spacing column.
				Bitmap tempBitmap = new Bitmap((Width + 1) * text.Length, Height);

				Graphics gfx = Graphics.FromImage(tempBitmap);

				byte a2 = (byte)((SecondaryColor >> 24) & 0xFF);
				byte r2 = (byte)((SecondaryColor >> 16) & 0xFF);
				byte g2 = (byte)((SecondaryColor >> 8) & 0xFF);
				byte b2 = (byte)((SecondaryColor >> 0) & 0xFF);
				Color secondary = Color.FromArgb(a2, r2, g2, b2);
				
				gfx.Clear(secondary);

				int xPos = 0;

				for (int x = 0; x < text.Length; x++) {
					using Bitmap asciiChar = getChar(text[x], PrimaryColor, SecondaryColor);
					gfx.DrawImage(asciiChar, new Point(xPos, 0));
					xPos += asciiChar.Width;
				}
				
				Bitmap returnBitmap = new Bitmap(xPos, Height);
				Graphics rgfx = Graphics.FromImage(returnBitmap);
				rgfx.DrawImage(tempBitmap, new Point(0, 0));
				rgfx.Dispose();

                gfx.Dispose();
				tempBitmap.Dispose();

				return returnBitmap;
			}

			// Any other asset type throws NotImplementedException.
			throw new NotImplementedException("Asset type not implemented!");
		}
	}
}
