/*
 * Value-type holders for a request and a response stream, each either a MemoryStream or a newly
 * created file whose name is recorded; close closes whatever was opened. Because they are structs,
 * they must be passed by ref for changes to stick.
 */
using System.IO;

namespace TalriVia
{
	internal struct TMP_STREAM
	{
		public string file_name;
		public Stream stream;
		public bool is_MemoryStream;

		public void new_MemoryStream(int size)
		{
			stream = new MemoryStream(size);
			is_MemoryStream = true;
		}

		public void new_FileStream(string file_name)
		{
			stream = new FileStream(this.file_name=file_name,FileMode.CreateNew);
		}

		public void close()
		{
			if (stream!=null) stream.Close();
		}
	}

	internal struct TMP_FILE_INFO
	{
		public TMP_STREAM request;
		public TMP_STREAM response;
		public bool opened;

		public void close()
		{
			request.close();
			response.close();
			opened = false;
		}
	}
}
