/*
 * Creates a named memory-mapped region of a fixed byte capacity (2048 by default) and lets callers
 * write a byte array at its start and read the whole region back. Stop logs the size and first
 * byte of the current contents through Report and then disposes the mapping; Start does nothing.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace Wild.Io
{
	public class SharedMemoryServer
	{
		public const long standardCapacity = 2048;

		readonly string name;
		readonly MemoryMappedFile mmf;
		readonly long capacity;

		public SharedMemoryServer(string name, long capacity = standardCapacity)
		{
			this.name = name;
			this.capacity = capacity;
			// open a shared memory 
			try
			{
				// CreateNew throws if a mapping with this name already exists; the error is only
				// logged, leaving mmf null, and Read then returns null.
				mmf = MemoryMappedFile.CreateNew(name, capacity);
			}
			catch (Exception ex)
			{
				Log.WriteLine("Server() ctor err=" + ex.Message);
			}
		}

		public void Start()
		{
		}

		// Logs the current contents and releases the shared memory.
		// Any read or write done after this is not valid
		//
		public void Stop()
		{
			try
			{
				Report();
				mmf.Dispose();
			}
			catch (Exception ex)
			{
				Log.WriteLine("Server.Stop() err=" + ex.Message);
			}
		}

		public void Report()
		{
			byte[] r = Read();
			if (r == null)
			{
				Log.WriteLine("read is null");
			}
			else
			{
				Log.WriteLine($"read size {r.Length} first byte={r[0]}");
			}
		}

		public void Write(byte[] data)
		{
			if (data == null)
			{
				return;
			}
			// Create a MemoryMappedViewStream and write the data
			using (MemoryMappedViewStream stream = mmf.CreateViewStream(0, capacity))
			{
				using (BinaryWriter writer = new BinaryWriter(stream))
				{
					// BinaryWriter.Write(byte[]) writes the raw bytes from offset 0 with no length
					// prefix, so bytes past data.Length keep whatever was there before.
					writer.Write(data);
				}
			}
		}

		public byte[] Read()
		{
			if (mmf == null)
			{
				return null;
			}

			byte[] result;

			using (MemoryMappedViewStream stream = mmf.CreateViewStream(0, capacity, MemoryMappedFileAccess.Read))
			{
				using (BinaryReader reader = new BinaryReader(stream))
				{
					// Returns the whole region, capacity bytes, however many were actually
					// written; the int cast assumes capacity fits in an int.
					result = reader.ReadBytes((int)capacity);
				}
			}

			return result;
		}
	}
}
