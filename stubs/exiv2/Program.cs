// Stand-in for the exiv2 command-line tool, which the program starts beside itself to keep the scanner
// calibration and the resolution in a saved JPEG. It does only the three calls the program makes:
//   exiv2 -c "comment" file        writes the JPEG comment
//   exiv2 -pc file                 prints the JPEG comment
//   exiv2 -M "set Exif.Image.XResolution N/1" -M "set Exif.Image.YResolution N/1" -M "set Exif.Image.ResolutionUnit 2" file
//                                  writes the resolution, here into the JFIF header's density fields
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Exiv2
{
	static class Program
	{
		static int Main(string[] args)
		{
			if(args.Length < 2)
			{
				Console.Error.WriteLine("usage: exiv2 -c comment file | -pc file | -M command... file");
				return 1;
			}
			string file = args[args.Length - 1];
			try
			{
				List<byte[]> segments = ReadSegments(File.ReadAllBytes(file));
				if(args[0] == "-pc")
				{
					byte[] comment = segments.Find(s => s[1] == 0xFE);
					if(comment != null)
						Console.WriteLine(Encoding.UTF8.GetString(comment, 4, comment.Length - 4));
					return 0;
				}
				if(args[0] == "-c")
				{
					segments.RemoveAll(s => s[1] == 0xFE);
					byte[] text = Encoding.UTF8.GetBytes(args[1]);
					byte[] comment = new byte[text.Length + 4];
					comment[0] = 0xFF;
					comment[1] = 0xFE;
					comment[2] = (byte)((text.Length + 2) >> 8);
					comment[3] = (byte)(text.Length + 2);
					text.CopyTo(comment, 4);
					// After SOI and the APPn segments.
					int at = 1;
					while(at < segments.Count && segments[at][1] >= 0xE0 && segments[at][1] <= 0xEF)
						at++;
					segments.Insert(at, comment);
				}
				else if(args[0] == "-M")
				{
					byte[] jfif = segments.Find(s => s[1] == 0xE0 && s.Length >= 18 && Encoding.ASCII.GetString(s, 4, 4) == "JFIF");
					if(jfif == null)
						throw new InvalidDataException("no JFIF header");
					for(int i = 0; i + 1 < args.Length - 1; i += 2)
					{
						string[] command = args[i + 1].Split(' ');
						if(args[i] != "-M" || command.Length != 3 || command[0] != "set")
							throw new ArgumentException("unknown command: " + args[i + 1]);
						int value = int.Parse(command[2].Split('/')[0]);
						int offset = command[1] == "Exif.Image.XResolution" ? 12 : command[1] == "Exif.Image.YResolution" ? 14 : -1;
						if(command[1] == "Exif.Image.ResolutionUnit")
							jfif[11] = (byte)(value == 2 ? 1 : 2);	// Exif 2 = inches, JFIF 1 = inches
						else if(offset < 0)
							throw new ArgumentException("unknown key: " + command[1]);
						else
						{
							jfif[offset] = (byte)(value >> 8);
							jfif[offset + 1] = (byte)value;
						}
					}
				}
				else
					throw new ArgumentException("unknown option: " + args[0]);

				using(FileStream output = File.Create(file))
					foreach(byte[] segment in segments)
						output.Write(segment, 0, segment.Length);
				return 0;
			}
			catch(Exception e)
			{
				Console.Error.WriteLine(file + ": " + e.Message);
				return 1;
			}
		}

		// Splits a JPEG into SOI, its marker segments, and the rest from the start of scan on, each with its marker.
		static List<byte[]> ReadSegments(byte[] data)
		{
			if(data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
				throw new InvalidDataException("not a JPEG file");
			var segments = new List<byte[]>() { new byte[] { 0xFF, 0xD8 } };
			int at = 2;
			while(at + 4 <= data.Length && data[at] == 0xFF && data[at + 1] != 0xDA)
			{
				int length = 2 + (data[at + 2] << 8 | data[at + 3]);
				segments.Add(Slice(data, at, length));
				at += length;
			}
			segments.Add(Slice(data, at, data.Length - at));
			return segments;
		}

		static byte[] Slice(byte[] data, int start, int length)
		{
			byte[] slice = new byte[Math.Min(length, data.Length - start)];
			Array.Copy(data, start, slice, 0, slice.Length);
			return slice;
		}
	}
}
