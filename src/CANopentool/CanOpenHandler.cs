using System;
using System.Windows.Forms;
using System.Timers;
using System.Threading;
using System.IO;
using System.Collections;
using System.Collections.Generic;

namespace CANopentool
{
	/// <summary>
	/// CANopen Driver API
	/// </summary>
	class CanOpenHandler
	{
		// NMT Delegate
		public delegate void UpdateNMTState(int id, int state);
		public UpdateNMTState m_NmtState;

		public delegate void Emcy(int id, long code, long register, long userdefined);
		public Emcy m_Emcy;

		public delegate void LoadTestFinished();
		public LoadTestFinished m_LoadTestFinished;

		// BlockTransferDataDelegate
		public delegate byte GetMoreData();
		public delegate bool StartBlockTransfer();

		// ProgressDelegate
		public delegate void UpdateProgress(uint progress); 
		public UpdateProgress m_updateProgress;

		// INVALID COB-ID
		private const uint INVALID_ID = 0x801;

		private CanDriverInterface can;

		public Thread supervisionThread;
		bool supervisionRunning = false;
		bool running = true;

		public Thread loadTestThread;
		bool loadTestRunning = false;

		public Thread blockServerThread;
		bool blockserverrunning = false;
		bool timeout = false;

		// SDO parameters
		bool toggleBit = false;

		// crc calculation
		private ushort crc;

		public uint waitForID;
		public Queue<StdCanMessage> m_receiveQueue;

		public Thread syncThread;

		bool canInitialized = false;

		// helper class for data transmission
		private class LoadTestInfo
		{
			public uint messages;
			public uint id;
			public List<uint> cobidlist;
			public uint sleep;
			public uint datasize;
		};

		public enum SENDRESULT
		{
			RESULT_OK = 0,
			RESULT_TIMEOUT = 1,
			RESULT_ABORT = 2,
			RESULT_NOCAN = 3,
			RESULT_INVALID = 4,
			RESULT_WRONGACK = 5,
		};
		
		public enum downloadstate
		{
			WAITFORDOWNLOAD,
			DOWNLOADING,
			LASTMESSAGE,
		};

		System.IO.StreamWriter sw;

		int m_syncTime = 0;

		bool syncrunning = false;

		private Object thislock = new Object();

		public CanOpenHandler()
		{
			
		}

		/// <summary>
		/// Init CAN
		/// </summary>
		/// <param name="driver">the CAN driver</param>
		/// <param name="baudRate">CAN baudrate selected in the Menu</param>
		/// <param name="net">the CAN net of the driver</param>
		/// <returns></returns>
		public bool Init(CanDriverInterface driver, int baudRate, uint net)
		{
			can = driver;

			bool ret = can.Init(baudRate, net);
			if (ret == true){
				canInitialized = true;
				
				// No COB-ID is awaited until a transfer sets waitForID, so the supervision thread
				// queues nothing before then.
				waitForID = INVALID_ID;
				m_receiveQueue = new Queue<StdCanMessage>();
							
				// Start Supervision Thread
				supervisionRunning = true;
				supervisionThread = new Thread(Supervision);
				supervisionThread.Start();
			}
			return ret;
		}
		
		public bool IsInitialized()
		{
			return canInitialized;
		}

		/// <summary>
		/// Kills threads and closes CAN socket
		/// </summary>
		public void Close()
		{
			// Each worker thread is stopped by clearing its flag and then joined before the driver
			// is closed, so no thread calls into a closed driver.
			if(supervisionRunning){
				supervisionRunning = false;
				supervisionThread.Join();
			}
			
			if(loadTestRunning){
				loadTestRunning = false;
				loadTestThread.Join();
			}
			
			if(syncrunning){
				syncrunning = false;
				syncThread.Join();
			}
			
			if(blockserverrunning){
				blockserverrunning = false;
				blockServerThread.Join();
			}
			
			if (canInitialized) {
				can.Close();
				canInitialized = false;
			}
		}
		
		/// <summary>
		/// sends NMT messages
		/// </summary>
		/// <param name="type">NMT command selcted in the Menu - Start, Stop etc.</param>
		/// <param name="id">target node ID</param>
		public void SendNMTMessage(uint type, uint id)
		{
			if (!canInitialized)
				return;

			StdCanMessage msg = new StdCanMessage();
			// NMT commands always go to COB-ID 0: byte 0 holds the command and byte 1 the node ID,
			// where 0 addresses all nodes.
			msg.id = 0;
			msg.data[0] = (byte)type;
			msg.data[1] = (byte)id;
			msg.length = 2;
			can.SendMessage(msg);
		}

		/// <summary>
		/// Executes a SDO block upload
		/// </summary>
		/// <param name="index">target object dictonary index</param>
		/// <param name="subIndex">target object dictionary subindex</param>
		/// <param name="id">target node ID</param>
		/// <param name="size">num bytes to be read</param>
		/// <param name="reader">not used, the received data is written to a file</param>
		/// <param name="start">not used</param>
		/// <returns></returns>
		public SENDRESULT BlockTransferUpload(uint index, uint subIndex, uint id, uint size, GetMoreData reader, StartBlockTransfer start)
		{
			if (!canInitialized)
				return SENDRESULT.RESULT_NOCAN;

			StdCanMessage sendMessage = new StdCanMessage();
			StdCanMessage recvMessage = new StdCanMessage();
			System.Timers.Timer myTimer;

			uint blocksize = 127;
			uint num_fullSeq;
			uint num_last_full_block;
			uint last_block;
			uint last_block_lastseq_num_bytes;
			bool last = false;
			uint num_bytes = 0;
			bool lastmessage = false;
			int i;
			int block;
			uint tmpSize;

			// open output file
			sw = new System.IO.StreamWriter(@"c:\tmp.xml", false, System.Text.Encoding.GetEncoding(28591));
			
			//-- START - INIT SEQUENCE
			//prepare the service data unit to send
			sendMessage.id = (short)(0x600 + id);
			sendMessage.length = 8;
			sendMessage.data[0] = 0xA0;
			sendMessage.data[1] = (byte)(index % 256);
			sendMessage.data[2] = (byte)(index / 256);
			sendMessage.data[3] = (byte)subIndex;
			sendMessage.data[4] = (byte)blocksize;
			sendMessage.data[5] = 0x00;
			sendMessage.data[6] = 0x00;
			sendMessage.data[7] = 0x00;

			// The server answers on 0x580 + node ID. The queue is cleared after this is set so
			// that only frames from this transfer are handled.
			waitForID = 0x580 + id;
			m_receiveQueue.Clear();

			//send the service data unit to the server
			can.SendMessage(sendMessage);

			// wait until answer is received.
			myTimer = new System.Timers.Timer();
			myTimer.Interval = 6000;
			myTimer.Enabled = true;
			myTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
			running = true;
			timeout = false;

			bool waiting = true;
			while (waiting && running) {
				if (m_receiveQueue.Count > 0) {
					lock (thislock) {
						recvMessage = m_receiveQueue.Dequeue();
					}
					if (recvMessage.data[0] == 0xC2
						&& recvMessage.data[1] == index % 256
						&& recvMessage.data[2] == index / 256
						&& recvMessage.data[3] == subIndex){
						// The initiate response holds the data size as a 32-bit little-endian
						// value in bytes 4 to 7.
						num_bytes = recvMessage.data[4] + ((uint)recvMessage.data[5] << 8) + ((uint)recvMessage.data[6] << 16) + ((uint)recvMessage.data[7] << 24);
						lastmessage = false;
						waiting = false;
					}
					if (recvMessage.data[0] == 0xC6 // SDO Trasnfer 2
						&& recvMessage.data[1] == index % 256
						&& recvMessage.data[2] == index / 256
						&& recvMessage.data[3] == subIndex){
						num_bytes = recvMessage.data[4] + ((uint)recvMessage.data[5] << 8) + ((uint)recvMessage.data[6] << 16) + ((uint)recvMessage.data[7] << 24);
						lastmessage = true;
						waiting = false;
					}

					if (recvMessage.data[0] == 0x80){
						waitForID = INVALID_ID;
						myTimer.Stop();
						myTimer.Dispose();
						sw.Close();
						return SENDRESULT.RESULT_ABORT;
					}
				}
				Thread.Sleep(1);
			}

			if (!running){
				waitForID = INVALID_ID;
				myTimer.Stop();
				myTimer.Dispose();
				sw.Close();
				return SENDRESULT.RESULT_TIMEOUT;
			}
			
			// calculate blocksize parameters
			num_fullSeq = (num_bytes + 7*blocksize - 1)/(7*blocksize);
			// Derived sizes: with blocksize 127 a block carries up to 127 * 7 = 889 bytes, so 1000
			// bytes give 2 blocks, 143 segments, the last block holding 16 segments and the last
			// segment holding 6 bytes.
			num_last_full_block = (num_bytes + 6) / 7;
			last_block = ((num_last_full_block -1) % blocksize) + 1;
			// For a size of zero the unsigned subtraction wraps around, so this value and the
			// segment count are only meaningful when the server reported at least one byte.
			last_block_lastseq_num_bytes = ((num_bytes -1) % 7) + 1;

			//start block upload
			sendMessage.data[0] = 0xA3;
			sendMessage.data[1] = 0x00;
			sendMessage.data[2] = 0x00;
			sendMessage.data[3] = 0x00;
			sendMessage.data[4] = 0x00;
			sendMessage.data[5] = 0x00;
			sendMessage.data[6] = 0x00;
			sendMessage.data[7] = 0x00;

			can.SendMessage(sendMessage);

			// receive all the block upload messages
			for (int seq = 0; seq < num_fullSeq && running == true; seq++) {
					block = 1;
					while (block <= blocksize && !last && running == true) {
						bool gotmsg = false;
						lock (thislock) {
							if (m_receiveQueue.Count > 0) {
								gotmsg = true;
								recvMessage = m_receiveQueue.Dequeue();
								myTimer.Interval = 6000;
								myTimer.Start();
								// Bit 7 of the sequence byte marks the last segment of the whole
								// upload; only that segment is cut down to
								// last_block_lastseq_num_bytes.
								if ((recvMessage.data[0] & 0x80) == 0x80){ // last message
									last=true;
								}

								// A segment whose number does not match the expected one is
								// dropped, and the acknowledgement below reports only the segments
								// received in order.
								if ((recvMessage.data[0] & 0x7F) == block) {
									tmpSize = 7;
									if (last) tmpSize = last_block_lastseq_num_bytes;
									for (i = 1; i <= tmpSize; i++){
										sw.Write((char)recvMessage.data[i]);
									}
									block++;
								}
							}
						}
						if(!gotmsg)
							Thread.Sleep(1);
					} // end block
				
				if (!running) {
					waitForID = INVALID_ID;
					myTimer.Stop();
					myTimer.Dispose();
					sw.Close();
					return SENDRESULT.RESULT_TIMEOUT;
				}
				
				//send ACK
				sendMessage.data[0] = 0xA2;
				sendMessage.data[1] = (byte)(block-1);
				sendMessage.data[2] = (byte)blocksize;
				sendMessage.data[3] = 0x00;
				sendMessage.data[4] = 0x00;
				sendMessage.data[5] = 0x00;
				sendMessage.data[6] = 0x00;
				sendMessage.data[7] = 0x00;
				can.SendMessage(sendMessage);

				} // end seq
			
			sw.Close();

			// wait for final answer
			waiting = true;
			while (waiting && running == true) {
				if (m_receiveQueue.Count > 0) {
					lock (thislock) {
						recvMessage = m_receiveQueue.Dequeue();
					}

					// The mask keeps only the command bits of the end request and ignores the
					// unused-byte count held in bits 2 to 4.
					if ((recvMessage.data[0] & 0xE3) == 0xC1) {
						waiting = false;
					}
					if (recvMessage.data[0] == 0x80){
						waitForID = INVALID_ID;
						myTimer.Stop();
						myTimer.Dispose();
						return SENDRESULT.RESULT_ABORT;
					}
				}
				Thread.Sleep(1);
			}

			// received final response
			myTimer.Stop();
			myTimer.Dispose();

			if (!running){
				waitForID = INVALID_ID;
				return SENDRESULT.RESULT_TIMEOUT;
			}

			// answer the end request
			sendMessage.data[0] = 0xA1;
			sendMessage.data[1] = 0x00;
			sendMessage.data[2] = 0x00;
			can.SendMessage(sendMessage);
			waitForID = INVALID_ID;

			return SENDRESULT.RESULT_OK;
		}
		
		/// <summary>
		/// Executes a SDO block download
		/// </summary>
		/// <param name="index">target object dictonary index</param>
		/// <param name="subIndex">target object dictionary subindex</param>
		/// <param name="id">target node ID</param>
		/// <param name="size">num bytes to be sent</param>
		/// <param name="reader">caller managed function that is called to provide the data to be sent</param>
		/// <param name="start">caller managed function that is called to inform the caller about the beginning of the transfer</param>
		/// <returns></returns>
		public SENDRESULT BlockTransfer(uint index, uint subIndex, uint id, uint size, GetMoreData reader, StartBlockTransfer start)
		{
			if (!canInitialized)
				return SENDRESULT.RESULT_NOCAN;

			StdCanMessage sendMessage = new StdCanMessage();
			StdCanMessage recvMessage = new StdCanMessage();
			System.Timers.Timer myTimer;

			uint blocksize = 0;
			uint num_fullSeq;
			uint num_last_full_block;
			uint last_block;
			uint last_block_lastseq_num_bytes;
			int block;

			bool usecrccheck = false;

			//-- START - INIT SEQUENCE
			//prepare the service data unit to send
			sendMessage.id = (short)(0x600 + id);
			sendMessage.length = 8;
			sendMessage.data[0] = 0xC6;
			sendMessage.data[1] = (byte)(index % 256);
			sendMessage.data[2] = (byte)(index / 256);
			sendMessage.data[3] = (byte)subIndex;
			// The size is sent as a 32-bit little-endian value in bytes 4 to 7 of the initiate
			// request.
			sendMessage.data[4] = (byte)(size & 0xFF); // size low
			sendMessage.data[5] = (byte)((size>>8) & 0xFF);
			sendMessage.data[6] = (byte)((size>>16) & 0xFF);
			sendMessage.data[7] = (byte)((size>>24) & 0xFF); //size high

			waitForID = 0x580 + id;
			m_receiveQueue.Clear();

			//send the service data unit to the server
			can.SendMessage(sendMessage);

			// wait until answer is received.
			myTimer = new System.Timers.Timer();
			myTimer.Interval = 5000;
			myTimer.Enabled = true;
			myTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
			running = true;
			timeout = false;

			bool waiting = true;
			while (waiting && running) {
				lock (thislock) {
					if (m_receiveQueue.Count > 0) {
						recvMessage = m_receiveQueue.Dequeue();
						if (recvMessage.data[0] == 0xA4
							&& recvMessage.data[1] == index % 256
							&& recvMessage.data[2] == index / 256
							&& recvMessage.data[3] == subIndex) {
							// Byte 4 of the initiate response is the number of segments per block
							// that the server will accept.
							blocksize = recvMessage.data[4];
							usecrccheck = true;
							waiting = false;
						}

						if (recvMessage.data[0] == 0xA0 // SDO Transfer
							&& recvMessage.data[1] == index % 256
							&& recvMessage.data[2] == index / 256
							&& recvMessage.data[3] == subIndex) {
							blocksize = recvMessage.data[4];
							usecrccheck = false;
							waiting = false;
						}
						if (recvMessage.data[0] == 0x80) {
							waitForID = INVALID_ID;
							myTimer.Stop();
							myTimer.Dispose();
							return SENDRESULT.RESULT_ABORT;
						}
					}
				}
				Thread.Sleep(1);
			}

			if (!running) {
				waitForID = INVALID_ID;
				myTimer.Stop();
				myTimer.Dispose();
				return SENDRESULT.RESULT_TIMEOUT;
			}

			myTimer.Stop();

			// calculate blocksize parameters
			num_fullSeq = (size + 7*blocksize - 1)/(7*blocksize);
			num_last_full_block = (size + 6) / 7;
			last_block = ((num_last_full_block -1) % blocksize) + 1;
			last_block_lastseq_num_bytes = ((size -1) % 7) + 1;

			//START BLOCK DOWNLOAD
			setCrc(0);
			if (!start()){
				myTimer.Dispose();
				return SENDRESULT.RESULT_ABORT;
			}

			for (long seq = 1; seq <= num_fullSeq; seq++) {
				m_updateProgress((uint)(seq*100/num_fullSeq));
				// transmitt a sequnece ( first part = full packets)
				for (block = 1; block <= blocksize; block++) {
					// Only the final block is cut short at last_block; every earlier block sends
					// exactly blocksize segments of 7 bytes each, which the server's
					// acknowledgement of block - 1 segments relies on.
					if (seq == num_fullSeq && block == last_block) {
						// last block frame
						sendMessage.data[0] = (byte)(block + 0x80);
						for (long i = 1; i <= last_block_lastseq_num_bytes; i++) {
							sendMessage.data[i] = reader();
							calculateCrc(sendMessage.data[i]);
						}
						// The increment makes block - 1 equal to the number of segments sent,
						// which the acknowledgement check below compares against.
						block++;
						can.SendMessage(sendMessage);
						break;
					}
					else{ // normal block frame
						//prepare the service data unit to send
						sendMessage.data[0] = (byte)(block);
						for (long i = 1; i <= 7; i++) {
							sendMessage.data[i] = reader();
							calculateCrc(sendMessage.data[i]);
						}
					}
					can.SendMessage(sendMessage);
				}
				// receive an subblock download response ( second part )
				waiting = true;
				myTimer.Interval = 5000;
				myTimer.Start();
				while (waiting && running) {
					bool gotmsg = false;
					lock (thislock) {
						if (m_receiveQueue.Count > 0) {
							recvMessage = m_receiveQueue.Dequeue();
							gotmsg = true;
							if (recvMessage.data[0] == 0xA2) { // Ack Message
								// The server must acknowledge every segment of the block; any
								// shorter count ends the transfer without retrying.
								if (recvMessage.data[1] != block - 1) {
									waitForID = INVALID_ID;
									myTimer.Stop();
									myTimer.Dispose();
									return SENDRESULT.RESULT_WRONGACK;
								}
								waiting = false;
							}
							else {
								if (recvMessage.data[0] == 0x80){
									waitForID = INVALID_ID;
									myTimer.Stop();
									myTimer.Dispose();
									return SENDRESULT.RESULT_ABORT;
								}
								myTimer.Stop();
								myTimer.Dispose();
								return SENDRESULT.RESULT_ABORT;
							}
						}
					}
					if (!gotmsg)
						Thread.Sleep(1);
				}

				if (!running) {
					waitForID = INVALID_ID;
					myTimer.Stop();
					myTimer.Dispose();
					return SENDRESULT.RESULT_TIMEOUT;
				}

			}
			
			//END BLOCK DOWNLOAD
			sendMessage.data[0] = (byte)(0xC1 + ((7 - last_block_lastseq_num_bytes) << 2));
			if (usecrccheck)
			{
				sendMessage.data[1] = (byte)(crc & 0xFF);
				sendMessage.data[2] = (byte)(crc >> 8);
			}
			else
			{
				sendMessage.data[1] = 0x00;
				sendMessage.data[2] = 0x00;
			}
			sendMessage.data[3] = 0x00;
			sendMessage.data[4] = 0x00;
			sendMessage.data[5] = 0x00;
			sendMessage.data[6] = 0x00;
			sendMessage.data[7] = 0x00;
			can.SendMessage(sendMessage);

			myTimer.Interval = 5000;
			myTimer.Start();

			// wait for final answer
			waiting = true;

			while (waiting && running == true) {
				bool gotmsg = false;
				lock (thislock) {
					if (m_receiveQueue.Count > 0) {
						gotmsg = true;
						recvMessage = m_receiveQueue.Dequeue();
						if (recvMessage.data[0] == 0xA1) { // End Response
							waiting = false;
						}
						if (recvMessage.data[0] == 0x80) { // Abort
							waitForID = INVALID_ID;
							myTimer.Stop();
							myTimer.Dispose();
							return SENDRESULT.RESULT_ABORT;
						}
					}
				}
				if (!gotmsg)
					Thread.Sleep(1);
			}
			
			// received final response
			myTimer.Stop();
			myTimer.Dispose();

			if (!running){
				return SENDRESULT.RESULT_TIMEOUT;
			}

			return SENDRESULT.RESULT_OK;
		}
		
		public byte GetBlockTransferData()
		{
			return 0;
		}
		
		public void BlockTransferServer(Object myid){
			// test for client, still testing ...

			ushort index;
			char subindex;
			ulong size = 0;
			char blocksize = (char)5;
			char seq = (char)1;
			downloadstate state = downloadstate.WAITFORDOWNLOAD;

			StdCanMessage recvMsg = new StdCanMessage();
			StdCanMessage sendMsg = new StdCanMessage();
			uint num_bytes_recv = 0;
			uint id = (uint)myid;

			if (!canInitialized) {
				return;
			}

			sendMsg.id = (short)(0x580 + id);
			sendMsg.length = 8;

			lock (thislock) {
				m_receiveQueue.Clear();
				waitForID = 0x600 + id;
			}

			while (blockserverrunning) {
				if (m_receiveQueue.Count > 0) {
					lock (thislock) {
						recvMsg = m_receiveQueue.Dequeue();
					}
					switch (state) {
					case downloadstate.WAITFORDOWNLOAD:
						if ((recvMsg.data[0] & 0xFB) == 0xC2){ // SDO Block Download Request, with or without the client's CRC bit
							index = (ushort)(recvMsg.data[1] + (recvMsg.data[2]<<8));
							subindex = (char)recvMsg.data[3];
							// The announced size is read as little-endian from bytes 4 to 7 and
							// later compared against the counted bytes.
							size = (ulong)(recvMsg.data[4] + (recvMsg.data[5]<<8) + (recvMsg.data[6]<<16) + (recvMsg.data[7]<<24));
							sendMsg.data[0] = 0xA0; // SDO Block Download Ack
							sendMsg.data[1] = recvMsg.data[1];
							sendMsg.data[2] = recvMsg.data[2];
							sendMsg.data[3] = recvMsg.data[3];
							sendMsg.data[4] = (byte)blocksize;
							sendMsg.data[5] = 0x00;
							sendMsg.data[6] = 0x00;
							sendMsg.data[7] = 0x00;
							can.SendMessage(sendMsg);
							seq = (char)0x01;
							num_bytes_recv = 0;
							state = downloadstate.DOWNLOADING;
						}
						else{ // cancel transfer

							SendAbortMessage(id, 0x580);
						}
						break;
					case downloadstate.DOWNLOADING:
						if ((recvMsg.data[0] & 0x7F) == seq){
							// Every segment is counted as 7 bytes; the padding given in the end
							// request is subtracted later.
							num_bytes_recv += 7;
							if ((recvMsg.data[0] & 0x80) != 0){ // last Sender message
								state = downloadstate.LASTMESSAGE;
								sendMsg.data[0] = 0xA2; // SDO Block Donwload Answer
								sendMsg.data[1] = (byte)seq;
								sendMsg.data[2] = (byte)blocksize;
								sendMsg.data[3] = 0x00;
								sendMsg.data[4] = 0x00;
								sendMsg.data[5] = 0x00;
								sendMsg.data[6] = 0x00;
								sendMsg.data[7] = 0x00;
								can.SendMessage(sendMsg);
							}
							else{
								// After a full block the counter goes back to zero and is then
								// incremented, so the next block starts again at segment 1.
								if (seq == blocksize) {
									seq = (char) 0;
									sendMsg.data[0] = 0xA2; // SDO Block Donwload Answer
									sendMsg.data[1] = (byte)blocksize;
									sendMsg.data[2] = (byte)blocksize;
									sendMsg.data[3] = 0x00;
									sendMsg.data[4] = 0x00;
									sendMsg.data[5] = 0x00;
									sendMsg.data[6] = 0x00;
									sendMsg.data[7] = 0x00;
									can.SendMessage(sendMsg);
								}
								seq++;
							}
						}
						else{
							SendAbortMessage(id, 0x580);
							state = downloadstate.WAITFORDOWNLOAD;
						}
						break;
					case downloadstate.LASTMESSAGE:
						if ((recvMsg.data[0] & 0xE3) == 0xC1){ // last end
							// Bits 2 to 4 of the end request give the number of unused bytes in
							// the final segment.
							int num_unused_bytes = ((recvMsg.data[0] & 0x1C)>>2);
							num_bytes_recv -= (uint)num_unused_bytes;
							if (num_bytes_recv == size){
								sendMsg.data[0] = 0xA1;
								sendMsg.data[1] = 0x00;
								sendMsg.data[2] = 0x00;
								sendMsg.data[3] = 0x00;
								sendMsg.data[4] = 0x00;
								sendMsg.data[5] = 0x00;
								sendMsg.data[6] = 0x00;
								sendMsg.data[7] = 0x00;
								can.SendMessage(sendMsg);
							}
							else{
								SendAbortMessage(id, 0x580);
							}
							state=downloadstate.WAITFORDOWNLOAD;
						}
						else{
							SendAbortMessage(id, 0x580);
							state=downloadstate.WAITFORDOWNLOAD;
						}
						break;
					}
				}
				Thread.Sleep(10);
			}
		}
		
		public void SendAbortMessage(uint id, uint baseId = 0x600) 
		{
			StdCanMessage sendMessage = new StdCanMessage();
			sendMessage.length = 8;
			sendMessage.id = (short)(baseId + id);
			sendMessage.data[0] = 0x80;
			sendMessage.data[1] = 0x00;
			sendMessage.data[2] = 0x00;
			sendMessage.data[3] = 0x00;
			sendMessage.data[4] = 0x00;
			sendMessage.data[5] = 0x00;
			sendMessage.data[6] = 0x00;
			sendMessage.data[7] = 0x00;
			can.SendMessage(sendMessage);
		}

		/// <summary>
		/// Implements a SDO Write
		/// </summary>
		/// <param name="index">target object dictonary index</param>
		/// <param name="subIndex">target object dictionary subindex</param>
		/// <param name="id">target node ID</param>
		/// <param name="size">size of data to be sent</param>
		/// <param name="data">the data to be sent</param>
		/// <returns></returns>
		public SENDRESULT WriteData(uint index, uint subIndex, uint id, uint size, uint data)
		{
			if (!canInitialized)
				return SENDRESULT.RESULT_NOCAN;

			System.Timers.Timer myTimer;
			StdCanMessage recvMsg = new StdCanMessage();
			StdCanMessage sendMsg = new StdCanMessage();

			// prepare the service data unit to send
			switch (size) {
				case 1: // normal sdo expedited
					sendMsg.data[0] = 0x2F;
					sendMsg.data[4] = (byte)(data & 0xFF);
					break;
				case 2: // normal sdo expedited
					sendMsg.data[0] = 0x2B;
					sendMsg.data[4] = (byte)(data & 0xFF);
					sendMsg.data[5] = (byte)((data >> 8) & 0xFF);
					break;
				case 4: // normal sdo expedited)
					sendMsg.data[0] = 0x23;
					sendMsg.data[4] = (byte)(data & 0xFF);
					sendMsg.data[5] = (byte)((data >> 8) & 0xFF);
					sendMsg.data[6] = (byte)((data >> 16) & 0xFF);
					sendMsg.data[7] = (byte)((data >> 24) & 0xFF);
					break;
				case 8: // used for block download - init
					sendMsg.data[0] = 0xC2;
					// For size 8, bytes 4 and 5 hold the size value itself rather than the data
					// argument.
					sendMsg.data[4] = (byte)(size % 256);
					sendMsg.data[5] = (byte)(size / 256);
					sendMsg.data[6] = 0x00;
					sendMsg.data[7] = 0x00;
					break;
				default:
					return SENDRESULT.RESULT_INVALID;
			}

			sendMsg.id = (short)(0x600 + id);
			sendMsg.data[1] = (byte)(index % 256);
			sendMsg.data[2] = (byte)(index / 256);
			sendMsg.data[3] = (byte)subIndex;
			sendMsg.length = 8;
			lock (thislock) {
				waitForID = 0x580 + id;
				m_receiveQueue.Clear();
			}
			//send the service data unit to the server
			can.SendMessage(sendMsg);

			// wait until answer is received.
			myTimer = new System.Timers.Timer();
			myTimer.Interval = 2000;
			myTimer.Enabled = true;
			myTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
			running = true;
			timeout = false;

			while (running) {
				bool gotmsg = false;
				lock (thislock) {
					if (m_receiveQueue.Count > 0) {
						gotmsg = true;
						recvMsg = m_receiveQueue.Dequeue();
						if (recvMsg.data[0] == 0x80) { // abort message
							waitForID = INVALID_ID;
							myTimer.Stop();
							myTimer.Dispose();
							return SENDRESULT.RESULT_ABORT;
						}
						else if (recvMsg.data[0] == 0x60 // normal response
							&& recvMsg.data[1] == sendMsg.data[1]
							&& recvMsg.data[2] == sendMsg.data[2]
							&& recvMsg.data[3] == sendMsg.data[3]) {
							waitForID = INVALID_ID;
							myTimer.Stop();
							myTimer.Dispose();
							return SENDRESULT.RESULT_OK;
						}
						else if (recvMsg.data[0] == 0xA0 // used for block download
							&& recvMsg.data[1] == sendMsg.data[1]
							&& recvMsg.data[2] == sendMsg.data[2]
							&& recvMsg.data[3] == sendMsg.data[3]) {
							waitForID = INVALID_ID;
							myTimer.Stop();
							myTimer.Dispose();
							return SENDRESULT.RESULT_OK;
						}
					}
				}
				if (!gotmsg)
					Thread.Sleep(1);
			}
			waitForID = INVALID_ID;
			myTimer.Stop();
			myTimer.Dispose();
			return SENDRESULT.RESULT_TIMEOUT;
		}

		/// <summary>
		/// Implments SDO upload (read)
		/// </summary>
		/// <param name="index">target object dictonary index</param>
		/// <param name="subIndex">target object dictionary subindex</param>
		/// <param name="id">target node ID</param>
		/// <param name="size">number of bytes returned</param>
		/// <param name="resultString">the data as string</param>
		/// <returns>SENDRESULT</returns>
		public SENDRESULT RequestData(uint index, uint subIndex, uint id, ref uint size, out string resultString)
		{
			
			uint outdata;
			return RequestData(index, subIndex, id, ref size, out resultString, out outdata);
		}

		/// <summary>
		/// Implments SDO upload (read)
		/// </summary>
		/// <param name="index">target object dictonary index</param>
		/// <param name="subIndex">target object dictionary subindex</param>
		/// <param name="id">target node ID</param>
		/// <param name="size">number of bytes returned</param>
		/// <param name="resultString">the data as string</param>
		/// <param name="intValue">the data as uint</param>
		/// <returns>SENDRESULT</returns>
		public SENDRESULT RequestData(uint index, uint subIndex, uint id, ref uint size, out string resultString, out uint intValue)
		{
			System.Timers.Timer myTimer;
			bool transfering=false;
			bool gotmessage = false;
			resultString = "";
			intValue = 0;
			
			if (!canInitialized) {
				intValue = 0;
				return SENDRESULT.RESULT_NOCAN;
			}

			SENDRESULT retVal = SENDRESULT.RESULT_OK;

			StdCanMessage sendmsg = new StdCanMessage();
			StdCanMessage recvmsg = new StdCanMessage();

			sendmsg.id = (short)(0x600 + id);
			sendmsg.data[0] = 0x40;
			sendmsg.data[1] = (byte)(index % 256);
			sendmsg.data[2] = (byte)(index / 256);
			sendmsg.data[3] = (byte)subIndex;
			sendmsg.data[4] = 0x00;
			sendmsg.data[5] = 0x00;
			sendmsg.data[6] = 0x00;
			sendmsg.data[7] = 0x00;
			sendmsg.length = 8;

			lock (thislock) {
				m_receiveQueue.Clear();
				waitForID = 0x580 + id;
			}
			// With index 0 nothing is sent, and the first frame received supplies the index and
			// subindex that the response checks compare against.
			if (index != 0) { // dummy response if index is 0
				can.SendMessage(sendmsg);
			}

			// wait until answer is received.
			myTimer = new System.Timers.Timer();
			myTimer.Interval = 2000;
			myTimer.Enabled = true;
			myTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
			running = true;
			timeout = false;
			toggleBit = false;

			size = 0;

			System.Text.StringBuilder sb = new System.Text.StringBuilder();


			while (running) {


				gotmessage = false;
				lock (thislock) {
					if (m_receiveQueue.Count > 0) {
						recvmsg = m_receiveQueue.Dequeue();
						gotmessage = true;
						if (index == 0) {
							// feedback for dummy response
							sendmsg.data[1] = recvmsg.data[1];
							sendmsg.data[2] = recvmsg.data[2];
							sendmsg.data[3] = recvmsg.data[3];
						}
					}
				}
				if (gotmessage) {
					if (transfering && recvmsg.data[0] != 0x80) { // segmented transfer (more than 4 bytes)
						// Bit 0 marks the last segment, and bits 1 to 3 give the number of bytes
						// in that segment that carry no data.
						uint n = (uint)(recvmsg.data[0] & 0x1);
						uint len = (uint)((recvmsg.data[0] >> 1) & 0x7);
						size += (7 - len);
						char[] tmpchar = new char[7];
						tmpchar[0] = (char)recvmsg.data[1];
						tmpchar[1] = (char)recvmsg.data[2];
						tmpchar[2] = (char)recvmsg.data[3];
						tmpchar[3] = (char)recvmsg.data[4];
						tmpchar[4] = (char)recvmsg.data[5];
						tmpchar[5] = (char)recvmsg.data[6];
						tmpchar[6] = (char)recvmsg.data[7];
						sb.Append(tmpchar, 0, (int)(7 - len));
						if (n == 1) { // n=1 means last message
							running = false;
							break;
						}
						else {

							// The toggle bit alternates on every segment request, which gives
							// request commands 0x60 and 0x70 in turn.
							toggleBit = !toggleBit;
							if (toggleBit)
								sendmsg.data[0] = 0x70;
							else
								sendmsg.data[0] = 0x60;
							sendmsg.data[1] = 0x00;
							sendmsg.data[2] = 0x00;
							sendmsg.data[3] = 0x00;
							sendmsg.data[4] = 0x00;
							sendmsg.data[5] = 0x00;
							sendmsg.data[6] = 0x00;
							sendmsg.data[7] = 0x00;
							sendmsg.length = 8;
							can.SendMessage(sendmsg);
						}
					}
					else { // expedited transfer (<= 4 bytes), or an abort
						if (recvmsg.data[0] == 0x80) { // error
							sb.Append("Error - SDO abort received");	
							size = 0;
							retVal = SENDRESULT.RESULT_ABORT;
							running = false;
						}
						if (recvmsg.data[0] == 0x4F
							&& recvmsg.data[1] == sendmsg.data[1]
							&& recvmsg.data[2] == sendmsg.data[2]
							&& recvmsg.data[3] == sendmsg.data[3]) {
							uint data = recvmsg.data[4];
							sb.Append("0x" + Convert.ToString(data, 16));
							size = 1;
							intValue = data;
							running = false;
						}
						if (recvmsg.data[0] == 0x4B
							&& recvmsg.data[1] == sendmsg.data[1]
							&& recvmsg.data[2] == sendmsg.data[2]
							&& recvmsg.data[3] == sendmsg.data[3]) {
							uint data = recvmsg.data[4] + ((uint)recvmsg.data[5] << 8);
							sb.Append("0x" + Convert.ToString(data, 16));
							size = 2;
							intValue = data;
							running = false;
						}
						if (recvmsg.data[0] == 0x43
							&& recvmsg.data[1] == sendmsg.data[1]
							&& recvmsg.data[2] == sendmsg.data[2]
							&& recvmsg.data[3] == sendmsg.data[3]) {
							uint data = recvmsg.data[4] + ((uint)recvmsg.data[5] << 8) + ((uint)recvmsg.data[6] << 16) + ((uint)recvmsg.data[7] << 24);
							sb.Append("0x" + Convert.ToString(data, 16));
							size = 4;
							intValue = data;
							running = false;
						}
						// segmented transfer initated
						if (recvmsg.data[0] == 0x41
							&& recvmsg.data[1] == sendmsg.data[1]
							&& recvmsg.data[2] == sendmsg.data[2]
							&& recvmsg.data[3] == sendmsg.data[3]) {

							sendmsg.data[0] = 0x60;
							sendmsg.data[1] = 0x00;
							sendmsg.data[2] = 0x00;
							sendmsg.data[3] = 0x00;
							sendmsg.data[4] = 0x00;
							sendmsg.data[5] = 0x00;
							sendmsg.data[6] = 0x00;
							sendmsg.data[7] = 0x00;
							sendmsg.length = 8;
							can.SendMessage(sendmsg);

							transfering = true;
						}
					}
				}
				if (running) {
					Thread.Sleep(1);
				}
			}
			waitForID = INVALID_ID;

			if (timeout)
				retVal = SENDRESULT.RESULT_TIMEOUT;

			myTimer.Stop();
			myTimer.Dispose();
			resultString = sb.ToString();
			return retVal;
		}

		/// <summary>
		/// Shared timer callback for every transfer. Clearing running ends whichever wait loop is
		/// active, and timeout tells RequestData to report RESULT_TIMEOUT.
		/// </summary>
		private void OnTimedEvent(Object source, ElapsedEventArgs e)
		{
			running = false;
			timeout = true;
		}
		
		public bool StartBlockTransferServer(uint id){
			if(!canInitialized)
				return false;
			blockserverrunning = true;
			blockServerThread = new Thread(BlockTransferServer);
			blockServerThread.Start(id);
			return true;
		}
		
		public void StopBlockTransferServer(){
			if(blockserverrunning){
				blockserverrunning = false;
				blockServerThread.Join();
			}
		}

		/// <summary>
		/// Test for Load testing (sending up to 2^32 msg)
		/// </summary>
		/// <param name="cobids">list of possible messages to be cycled through</param>
		/// <param name="messages">the number of messages to be sent - 0 = unlimited</param>
		/// <returns></returns>
		public bool StartLoadTest(List<uint> cobids, uint messages, uint id, uint sleep, uint datasize)
		{
			LoadTestInfo info = new LoadTestInfo();
			info.id = id;
			info.messages = messages;
			info.cobidlist = cobids;
			info.sleep = sleep;
			info.datasize = datasize;

			if (!canInitialized)
				return false;

			loadTestRunning = true;
			loadTestThread = new Thread(LoadTest);
			loadTestThread.Start(info);

			return true;
		}

		/// <summary>
		/// stops load test
		/// </summary>
		public void StopLoadTest()
		{
			if (loadTestRunning)
			{
				loadTestRunning = false;
				loadTestThread.Join();
			}
		}

		/// <summary>
		/// Load Test Function
		/// </summary>
		/// <param name="data">load test information</param>
		public void LoadTest(Object data)
		{
			ushort cntr = 0;
			uint num_messages = ((LoadTestInfo)data).messages;
			uint id = ((LoadTestInfo)data).id;
			uint sleeptime = ((LoadTestInfo)data).sleep;
			uint msg_data_size = ((LoadTestInfo)data).datasize;

			List<uint> cobids = ((LoadTestInfo)data).cobidlist;

			
			StdCanMessage sendMessage = new StdCanMessage();
			sendMessage.data[0] = 0x00;
			sendMessage.data[1] = 0x00;
			sendMessage.data[2] = 0x00;
			sendMessage.data[3] = 0x00;
			sendMessage.data[4] = 0x00;
			sendMessage.data[5] = 0x00;
			sendMessage.data[6] = 0x00;
			sendMessage.data[7] = 0x00;
			sendMessage.length = (short)msg_data_size;

			

			// A message count of zero keeps sending until StopLoadTest clears the flag.
			for(int i=0; ((i<num_messages) || (num_messages==0)) && loadTestRunning;i++){

				for(int j=0;j<cobids.Count;j++){
					// Bytes 0 and 1 carry a 16-bit counter in big-endian order that wraps after
					// 65535, so gaps can be seen on the bus.
					sendMessage.data[0] = (byte) (cntr/256);
					sendMessage.data[1] = (byte) (cntr%256);
					cntr++;
					sendMessage.id = (short)cobids[j];

					bool ret;
					do {
						ret = can.SendMessage(sendMessage);
						if(!ret){ // if it was not possible to send it sleep for a millisecond. otherwise this thread will floor the buffer for nothing
							Thread.Sleep(1);
						}
					} while (ret == false && loadTestRunning == true);
				}
				Thread.Sleep((int)sleeptime);
			}
			loadTestRunning = false;
			if(m_LoadTestFinished != null)
				m_LoadTestFinished();
		}

		/// <summary>
		/// Supervision thread - handles read all available can messages and forwards them to the right function
		/// </summary>
		public void Supervision()
		{
			StdCanMessage message;
			bool ret;
			while (supervisionRunning == true) {
				for (int i = 0; i < 100 && supervisionRunning == true; i++)
				{
					ret = can.GetMessage(out message, 1000);
					if (ret) {
						// Heartbeat frames use 0x700 + node ID; the node ID and the state byte are
						// reported to the handler.
						if (message.id > 0x700 && message.id <= 0x77f) // heartbeat
						{
							if(m_NmtState != null)
								m_NmtState(message.id - 0x700, message.data[0]);
						}
						// Emergency frames use 0x80 + node ID. The code is little-endian, as CANopen
						// sends it; the user-defined part is read big-endian from the frame.
						if(message.id > 0x80 && message.id <= 0xFF){
							if (m_Emcy != null)
							{
								long code = (message.data[0] + (message.data[1] << 8));
								long register = message.data[2];
								long userdefined = (message.data[3] << 24) + (message.data[4] << 16) + (message.data[5] << 8) + message.data[6];
								m_Emcy(message.id-0x80, code, register, userdefined);
							}
						}
						lock (thislock) {
							// Only frames from the COB-ID of the current transfer are queued.
							// Setting waitForID to INVALID_ID (0x801, outside the 11-bit range)
							// stops all queuing between transfers.
							if(message.id == waitForID){
								m_receiveQueue.Enqueue(message);
							}
						}
					}
				}
				Thread.Sleep(1);
			}
		}
		
		public void GenerateSync(int sleep){
			m_syncTime = sleep;
			// A sleep of zero stops a running sync thread; any other value starts a sync thread,
			// or sets the interval of the one that runs.
			if(syncrunning && sleep == 0){
				syncrunning = false;
				syncThread.Join();
			}
			else if(!syncrunning && sleep != 0){
				syncThread = new Thread(Sync);
				syncrunning = true;
				syncThread.Start();
			}
		}

		public void Sync(){
			while(syncrunning) {
				// Sync frames on COB-ID 0x80 have no data and are sent only while the interval is
				// above zero.
				if (m_syncTime > 0){
					StdCanMessage syncmsg = new StdCanMessage();
					syncmsg.id = 0x80;
					syncmsg.length = 0;
					can.SendMessage(syncmsg);
				}
				Thread.Sleep(m_syncTime);
			}
		}
		
		public void calculateCrc(byte ser_data)
		{
			// CRC update for one byte: swap the two bytes of the register and then mix in the
			// input byte with shifts and XORs. The result only depends on the bytes in the order
			// they are passed.
			crc = (ushort) ((crc >> 8) | (crc << 8));

			crc ^= ser_data;
			crc ^= (ushort) ((crc & 0xff) >> 4);
			crc ^= (ushort) ((crc << 8) << 4);
			crc ^= (ushort) (((crc & 0xff) << 4) << 1);
		}

		public void setCrc(ushort value)
		{
			crc = value;
		}

		public void RestartCAN()
		{
			can.Reset();
		}
	}
}
