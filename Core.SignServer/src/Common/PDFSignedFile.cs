/*
 * Holds signed PDF bytes and writes them to a file, replacing any file already at that path.
 */
using System.IO;

namespace Core.SignServer.Common
{
	public class PDFSignedFile
	{
		public byte[] Content { get; set; }

		public void SaveToDisk(string path)
		{
			var fs = new FileStream(path, System.IO.FileMode.Create);
			fs.Write(Content, 0, Content.Length);
			fs.Flush();
			fs.Close();
		}
	}
}
