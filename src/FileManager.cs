/*
 * Loads and saves the game's files under GlobalConstants.APP_PATH + "/res/": language string
 * tables, a raw settings blob, text files, music bytes, and entries of a packed archive. The
 * archive header is a big-endian file count followed by a big-endian start and length for each
 * entry. Several readers show the file-operation message and request exit on failure, the settings
 * calls ignore errors, and WriteToFile lets them through. OpenWad keeps its stream and entry table
 * in static fields, so it must run before GetFilePosition, and CloseWad ends that session.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DDR
{
	public class FileManager
	{
        /// <summary>
        /// Up to 167 lines of the current language; slots after the end of a shorter file stay
        /// null.
        /// </summary>
        public static string[] szString;
		public FileManager()
		{
		}

		/// <summary>
		/// Index 0 reads l1.txt, 1 reads l2.txt, and so on. If the file cannot be opened, the
		/// previous table is kept, the error is shown and exit is requested.
		/// </summary>
		public static void LoadLang(int languageIndex)
		{
			StreamReader objReader = null;
			try
			{
				objReader = new StreamReader(GlobalConstants.APP_PATH + "/res/l" + (languageIndex + 1) + ".txt");
				szString = new string[167];
				for(int nCount=StateEngine.ZERO;nCount<167;nCount++)
				{
					string strData = objReader.ReadLine();
					if(strData != null)
						szString[nCount]=new string(strData.ToCharArray());
					else
						break;
				}
			}
			catch(Exception e)
			{
				ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errFileOperation);
				Application.DoEvents();
				Application.Exit();
			}
			finally
			{
                if(objReader != null)
                    objReader.Close();
				objReader=null;
			}
		}

		/// <summary>
		/// Fills the caller's buffer with raw bytes read from the base stream, bypassing the UTF-8
		/// decoder. A single Read may return fewer bytes than the buffer holds, and the count is
		/// not reported; any error is ignored.
		/// </summary>
		public static void ReadSettings(ref byte[] byBuffer)
		{
			try
			{
				StreamReader strmRdr =null;
				try
				{
					strmRdr = new StreamReader(GlobalConstants.APP_PATH + "/res/Settings.txt",System.Text.Encoding.UTF8);
            		strmRdr.BaseStream.Read(byBuffer, StateEngine.ZERO, byBuffer.Length);
				}
				finally
				{
					if(strmRdr!=null)
					{
						strmRdr.Close();
						strmRdr=null;
					}
                
				}
			}
			catch(Exception e)
			{
			}
			
		}

		/// <summary>
		/// Replaces Settings.txt with the buffer's bytes, written through the base stream; any
		/// error is ignored.
		/// </summary>
		public static void SaveSettings(byte[] byBuffer)
		{
			try
			{
				StreamWriter strmWriter =null;
				try
				{
					strmWriter = new StreamWriter(GlobalConstants.APP_PATH + "/res/Settings.txt", false, System.Text.Encoding.UTF8);
					strmWriter.BaseStream.Write(byBuffer, StateEngine.ZERO, byBuffer.Length);
				}
				finally
				{
					if(strmWriter!=null)
					{
						strmWriter.Close();
						strmWriter=null;
					}
				}
			}
			catch(Exception e)
			{
			}
			
		}

		/// <summary>
		/// Writes ASCII text, appending or replacing according to append; unlike the settings
		/// calls, exceptions reach the caller.
		/// </summary>
		public static void WriteToFile(string Filename, string data, bool append)
		{
			StreamWriter sw = null;
			try
			{
				sw = new StreamWriter(GlobalConstants.APP_PATH + "/res/" + Filename, append, Encoding.ASCII);
				sw.Write(data);
			}
			finally
			{
				if(sw!=null)
				{
					sw.Close();
					sw=null;
				}
			}
		}

		/// <summary>
		/// Sizes one buffer to the stream length, does a single Read, then copies out only the
		/// bytes actually read. A zero-length file gets a buffer of N_1024*N_32 instead. On failure
		/// the message is shown, exit is requested and null is returned.
		/// </summary>
		public static byte[] ReadMusicFile(string filename)
		{
			int streamLength= StateEngine.ZERO;
			byte[] byBuffer=null;
			StreamReader strmRdr=null;
			try
			{
				strmRdr = new StreamReader(GlobalConstants.APP_PATH + "/res/" + filename);
				streamLength = (int)strmRdr.BaseStream.Length;
                if(streamLength <StateEngine.ONE_VALUE)
				streamLength=StateEngine.N_1024*StateEngine.N_32;

				byte[] byTempBuffer = new byte[streamLength];
				int nCount = strmRdr.BaseStream.Read(byTempBuffer, StateEngine.ZERO, byTempBuffer.Length);
				byBuffer= new byte[nCount];
				Array.Copy(byTempBuffer,StateEngine.ZERO,byBuffer,StateEngine.ZERO,nCount);
				strmRdr.Close();
			}
			catch(Exception e)
			{
				ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errFileOperation);
				Application.DoEvents();
				Application.Exit();
			}
			return byBuffer;
		}

		/// <summary>
		/// Loops because one Stream.Read may return fewer bytes than asked. It stops at the end of
		/// the stream or once nBufferLength bytes are in; for 100 wanted, reads of 60 and then 40
		/// make 100 and stop.
		/// </summary>
		public static void ReadStreamFully(Stream strmRdr, byte[] byBuffer, int nBufferLength)
		{
			try
			{
				int nReadCount= StateEngine.ZERO;
				int nTotalCount=StateEngine.ZERO;
				while(true)
				{
					nReadCount=strmRdr.Read(byBuffer, nTotalCount, nBufferLength-nTotalCount);
					nTotalCount=nTotalCount + nReadCount;
				
					if((nReadCount <= StateEngine.ZERO) || nTotalCount >= nBufferLength)
					break;
				}
			}
			catch(Exception e)
			{
				ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errFileOperation);
				Application.DoEvents();
				Application.Exit();
			}
		}

		private static StreamWriter sw=null;
		private static StreamReader wadStream;
		public static int nWadFileStart;
		public static int nWadFileLength;
		private static int nNumFiles;
		/// <summary>
		/// Entry table filled by OpenWad: row i holds an entry's start in column ZERO and its
		/// length in column ONE_VALUE, with nNumFiles+1 rows.
		/// </summary>
		private static int[,] fileParameters;

		/// <summary>
		/// Copies entry fileIndex into the public start and length fields; OpenWad must have filled
		/// the table first.
		/// </summary>
		public static void GetFilePosition(int fileIndex)
		{
			nWadFileStart = fileParameters[fileIndex,StateEngine.ZERO];
			nWadFileLength = fileParameters[fileIndex,StateEngine.ONE_VALUE];
		}
		
		/// <summary>
		/// Code page 28591 maps bytes 0 to 255 to chars of the same value, so each Read yields one
		/// byte, and false turns off byte-order-mark detection. The count is assembled big-endian,
		/// so bytes 00 00 01 02 give 258, then nNumFiles+1 start and length pairs follow. The
		/// stream stays open in wadStream, positioned after the table.
		/// </summary>
		public static StreamReader OpenWad(string wadFile)
		{
			try
			{
				wadStream = new StreamReader(GlobalConstants.APP_PATH + "/res/" + wadFile, Encoding.GetEncoding(28591), false);

				nNumFiles = ((wadStream.Read() & 0xff) << 24) | ((wadStream.Read() & 0xff) << 16)
				| ((wadStream.Read() & 0xff) << 8) | (wadStream.Read() & 0xff);

				fileParameters = new int[nNumFiles+StateEngine.ONE_VALUE, StateEngine.ONE_VALUE+StateEngine.ONE_VALUE ];
				int nCount;
				for(nCount=StateEngine.ZERO; nCount<=nNumFiles; nCount++)
				{
					fileParameters[nCount,StateEngine.ZERO] = ((wadStream.Read() & 0xff) << 24) | ((wadStream.Read() & 0xff) << 16)
						| ((wadStream.Read() & 0xff) << 8) | (wadStream.Read() & 0xff);

					fileParameters[nCount,StateEngine.ONE_VALUE] = ((wadStream.Read() & 0xff) << 24) | ((wadStream.Read() & 0xff) << 16)
						| ((wadStream.Read() & 0xff) << 8) | (wadStream.Read() & 0xff);
				}
			}
			catch(Exception e)
			{
				ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errFileOperation);
				Application.DoEvents();
				Application.Exit();
			}

			return wadStream;
		}

		/// <summary>
		/// Ends the OpenWad session; with no archive open the call fails and takes the error path,
		/// which requests exit.
		/// </summary>
		public static void CloseWad()
		{
			try
			{
				wadStream.Close();
				wadStream=null;
			}
			catch(Exception e)
			{
				ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errFileOperation);
				Application.DoEvents();
				Application.Exit();
			}

		}

		/// <summary>
		/// Works without OpenWad: opens its own reader and reads table pairs up to nFileIndex, so
		/// the last pair is that entry's start and length. It then skips the remaining nNoOfFiles -
		/// nFileIndex - 1 entries of 8 bytes plus the start offset, leaving the reader at the
		/// entry's data; for 3 files, index 0 and start 100 it skips 116. The caller owns the
		/// returned reader.
		/// </summary>
		public static StreamReader ReadFromWad(string szFile, int nFileIndex)
		{
			StreamReader strmRdr=null;
			
			try
			{
				strmRdr = new StreamReader(GlobalConstants.APP_PATH + "/res/" + szFile, Encoding.GetEncoding(28591), false);
				// At end of file Read returns -1, which Convert.ToByte rejects, so a truncated
				// header ends in the catch block.
				int nNoOfFiles =(Convert.ToByte(strmRdr.Read()) & 0xff) << 24 | ((Convert.ToByte(strmRdr.Read()) & 0xff) << 16)
					| ((Convert.ToByte(strmRdr.Read()) & 0xff) << 8) | Convert.ToByte(strmRdr.Read()) & 0xff;
				nWadFileStart = -StateEngine.ONE_VALUE;
				nWadFileLength = -StateEngine.ONE_VALUE;

				int nCounter;
				for(nCounter=StateEngine.ZERO;nCounter<=nFileIndex;nCounter++)
				{
					nWadFileStart=(Convert.ToByte(strmRdr.Read()) & 0xff) << 24 | ((Convert.ToByte(strmRdr.Read()) & 0xff) << 16)
						| ((Convert.ToByte(strmRdr.Read()) & 0xff) << 8) | Convert.ToByte(strmRdr.Read()) & 0xff;
					nWadFileLength=(Convert.ToByte(strmRdr.Read()) & 0xff) << 24 | ((Convert.ToByte(strmRdr.Read()) & 0xff) << 16)
						| ((Convert.ToByte(strmRdr.Read()) & 0xff) << 8) | Convert.ToByte(strmRdr.Read()) & 0xff;
				}
				int nSkipCount = nWadFileStart + ((nNoOfFiles - nFileIndex-StateEngine.ONE_VALUE ) * 2 * 4);
				while(nSkipCount > StateEngine.ZERO)
				{
					if(strmRdr.Read() < StateEngine.ZERO)
						break;
					nSkipCount--;
				}
				return strmRdr;
			}
			catch(Exception e)
			{
				// On failure the reader is closed, the message shown and null returned, without
				// requesting exit.
				if(strmRdr != null)
					strmRdr.Close();
				ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errFileOperation);
				Application.DoEvents();
				return null;
			}
			
		}
	}
}
