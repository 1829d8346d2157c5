/*
 * Drives a serial-port programmer for a device. The user lists and opens a port, then probes
 * whether the device answers as a bootloader, optionally sending a reset frame first. Next the
 * user loads a .bin image whose fixed 196-byte header clsFwHeader parses, and a BackgroundWorker
 * streams the image to the device in chunks. Shared fields carry state between the handlers:
 * bootloader_mode gates Program, data_bin_open_ok and data_all hold the loaded image, and
 * data_all_real_length scales the progress bar. Most exchanges write a command, poll BytesToRead
 * until bytes arrive or a timeout passes, and scan the reply for expected status bytes. The
 * required order is: open the port, run Read Mode or Reset until bootloader_mode is set, select a
 * file, then Program; a successful program clears the mode flags so the cycle starts over.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;


namespace TS80003_App
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Holds the fixed header at the front of a firmware .bin file. parse fills the fields from
        /// raw bytes and get writes them back in the same order, so the two are inverses over the
        /// first 196 bytes. The array sizes set in the constructor drive both copy lengths and
        /// offsets, so changing one shifts every later field.
        /// </summary>
        public class clsFwHeader
        {
            public byte header_type;
            public byte header_length;

            public byte fw_ver_minor;
            public byte fw_ver_major;

            public byte hw_ver_minor;
            public byte hw_ver_major;

            public byte fw_date_day;
            public byte fw_date_month;
            public byte fw_date_year;

            /// <summary>
            /// Fixed-width fields copied byte for byte with the lengths set in the constructor; no
            /// terminator or encoding is checked.
            /// </summary>
            public byte[] part_number;
            public byte[] manufacturer;
            public byte[] hw_model;

            /// <summary>
            /// Sixteen bytes that backgroundFwWorker_DoWork sends as the first part of its 20-byte
            /// configure frame.
            /// </summary>
            public byte[] nonce;

            /// <summary>
            /// fw_image_length is the number of data_all bytes the program step sends, and
            /// fw_image_flags goes into the configure frame.
            /// </summary>
            public uint fw_image_flags;
            public uint fw_image_length;
            public uint fw_image_crc32;

            public uint configuration_image_flags;
            public uint configuration_image_length;
            public uint configuration_image_crc32;

            public uint calibration_image_flags;
            public uint calibration_image_length;
            public uint calibration_image_crc32;

            public byte[] description;

            /// <summary>
            /// The arrays total 10+10+15+16+100 = 151 bytes. Together with the 9 single bytes and
            /// nine 4-byte words, the header comes to 196 bytes, matching max_head_length.
            /// </summary>
            public clsFwHeader()
            {
                part_number = new byte[10];
                manufacturer = new byte[10];
                hw_model = new byte[15];

                nonce = new byte[16];

                description = new byte[100];
            }

            /// <summary>
            /// Reads the fields in a fixed order, with idx as a cursor. _header must hold at least
            /// 196 bytes, or the indexer or Array.Copy throws. Bytes beyond 196 are ignored.
            /// </summary>
            public void parse (byte[] _header)
            {
                int idx = 0;

                header_type = _header[idx++];
                header_length = _header[idx++];

                fw_ver_minor = _header[idx++];
                fw_ver_major = _header[idx++];

                hw_ver_minor = _header[idx++];
                hw_ver_major = _header[idx++];

                fw_date_day = _header[idx++];
                fw_date_month = _header[idx++];
                fw_date_year = _header[idx++];

                // After the nine single bytes idx is 9. The four arrays move it to 9+10+10+15+16 =
                // 60, where the 4-byte words begin.
                Array.Copy(_header, idx, part_number, 0, part_number.Length);
                idx += part_number.Length;

                Array.Copy(_header, idx, manufacturer, 0, manufacturer.Length);
                idx += manufacturer.Length;

                Array.Copy(_header, idx, hw_model, 0, hw_model.Length);
                idx += hw_model.Length;

                Array.Copy(_header, idx, nonce, 0, nonce.Length);
                idx += nonce.Length;

                // Little-endian: bytes 01 02 03 04 at idx..idx+3 give 0x04030201. Shifting the top
                // byte into an int can set the sign bit, and the uint cast keeps the same bit
                // pattern.
                fw_image_flags = (uint)(_header [idx + 3] << 24
                                        | _header[idx + 2] << 16
                                        | _header[idx + 1] << 8
                                        | _header[idx]);
                idx += 4;

                fw_image_length = (uint)(_header[idx + 3] << 24
                                        | _header[idx + 2] << 16
                                        | _header[idx + 1] << 8
                                        | _header[idx]);
                idx += 4;

                fw_image_crc32 = (uint)(_header[idx + 3] << 24
                                        | _header[idx + 2] << 16
                                        | _header[idx + 1] << 8
                                        | _header[idx]);
                idx += 4;

                configuration_image_flags = (uint)(_header[idx + 3] << 24
                                        | _header[idx + 2] << 16
                                        | _header[idx + 1] << 8
                                        | _header[idx]);
                idx += 4;

                configuration_image_length = (uint)(_header[idx + 3] << 24
                                        | _header[idx + 2] << 16
                                        | _header[idx + 1] << 8
                                        | _header[idx]);
                idx += 4;

                configuration_image_crc32 = (uint)(_header[idx + 3] << 24
                                        | _header[idx + 2] << 16
                                        | _header[idx + 1] << 8
                                        | _header[idx]);
                idx += 4;

                calibration_image_flags = (uint)(_header[idx + 3] << 24
                                        | _header[idx + 2] << 16
                                        | _header[idx + 1] << 8
                                        | _header[idx]);
                idx += 4;

                calibration_image_length = (uint)(_header[idx + 3] << 24
                                        | _header[idx + 2] << 16
                                        | _header[idx + 1] << 8
                                        | _header[idx]);
                idx += 4;

                calibration_image_crc32 = (uint)(_header[idx + 3] << 24
                                        | _header[idx + 2] << 16
                                        | _header[idx + 1] << 8
                                        | _header[idx]);
                idx += 4;

                // The nine words take idx from 60 to 96, and the 100-byte description ends the
                // header at 196.
                Array.Copy(_header, idx, description, 0, description.Length);
                idx += description.Length;
            }

            /// <summary>
            /// Writes the fields into _header in the layout parse reads, so parsing the result
            /// gives back the same values. The caller must supply an array of at least 196 bytes.
            /// </summary>
            public void get(ref byte[] _header)
            {
                int idx = 0;

                _header[idx++] = header_type;
                _header[idx++] = header_length;

                _header[idx++] = fw_ver_minor;
                _header[idx++] = fw_ver_major;

                _header[idx++] = hw_ver_minor;
                _header[idx++] = hw_ver_major;

                _header[idx++] = fw_date_day;
                _header[idx++] = fw_date_month;
                _header[idx++] = fw_date_year;

                Array.Copy(part_number, 0, _header, idx, part_number.Length);
                idx += part_number.Length;

                Array.Copy(manufacturer, 0, _header, idx, manufacturer.Length);
                idx += manufacturer.Length;

                Array.Copy(hw_model, 0, _header, idx, hw_model.Length);
                idx += hw_model.Length;

                Array.Copy(nonce, 0, _header, idx, nonce.Length);
                idx += nonce.Length;

                // Shifts of 0, 8, 16 and 24 put the least significant byte first, so 0x04030201 is
                // written as 01 02 03 04.
                _header[idx + 0] = (byte)((fw_image_flags >> 0 * 8) & 0xFF);
                _header[idx + 1] = (byte)((fw_image_flags >> 1 * 8) & 0xFF);
                _header[idx + 2] = (byte)((fw_image_flags >> 2 * 8) & 0xFF);
                _header[idx + 3] = (byte)((fw_image_flags >> 3 * 8) & 0xFF);
                idx += 4;

                _header[idx + 0] = (byte)((fw_image_length >> 0 * 8) & 0xFF);
                _header[idx + 1] = (byte)((fw_image_length >> 1 * 8) & 0xFF);
                _header[idx + 2] = (byte)((fw_image_length >> 2 * 8) & 0xFF);
                _header[idx + 3] = (byte)((fw_image_length >> 3 * 8) & 0xFF);
                idx += 4;

                _header[idx + 0] = (byte)((fw_image_crc32 >> 0 * 8) & 0xFF);
                _header[idx + 1] = (byte)((fw_image_crc32 >> 1 * 8) & 0xFF);
                _header[idx + 2] = (byte)((fw_image_crc32 >> 2 * 8) & 0xFF);
                _header[idx + 3] = (byte)((fw_image_crc32 >> 3 * 8) & 0xFF);
                idx += 4;

                _header[idx + 0] = (byte)((configuration_image_flags >> 0 * 8) & 0xFF);
                _header[idx + 1] = (byte)((configuration_image_flags >> 1 * 8) & 0xFF);
                _header[idx + 2] = (byte)((configuration_image_flags >> 2 * 8) & 0xFF);
                _header[idx + 3] = (byte)((configuration_image_flags >> 3 * 8) & 0xFF);
                idx += 4;

                _header[idx + 0] = (byte)((configuration_image_length >> 0 * 8) & 0xFF);
                _header[idx + 1] = (byte)((configuration_image_length >> 1 * 8) & 0xFF);
                _header[idx + 2] = (byte)((configuration_image_length >> 2 * 8) & 0xFF);
                _header[idx + 3] = (byte)((configuration_image_length >> 3 * 8) & 0xFF);
                idx += 4;

                _header[idx + 0] = (byte)((configuration_image_crc32 >> 0 * 8) & 0xFF);
                _header[idx + 1] = (byte)((configuration_image_crc32 >> 1 * 8) & 0xFF);
                _header[idx + 2] = (byte)((configuration_image_crc32 >> 2 * 8) & 0xFF);
                _header[idx + 3] = (byte)((configuration_image_crc32 >> 3 * 8) & 0xFF);
                idx += 4;

                _header[idx + 0] = (byte)((calibration_image_flags >> 0 * 8) & 0xFF);
                _header[idx + 1] = (byte)((calibration_image_flags >> 1 * 8) & 0xFF);
                _header[idx + 2] = (byte)((calibration_image_flags >> 2 * 8) & 0xFF);
                _header[idx + 3] = (byte)((calibration_image_flags >> 3 * 8) & 0xFF);
                idx += 4;

                _header[idx + 0] = (byte)((calibration_image_length >> 0 * 8) & 0xFF);
                _header[idx + 1] = (byte)((calibration_image_length >> 1 * 8) & 0xFF);
                _header[idx + 2] = (byte)((calibration_image_length >> 2 * 8) & 0xFF);
                _header[idx + 3] = (byte)((calibration_image_length >> 3 * 8) & 0xFF);
                idx += 4;

                _header[idx + 0] = (byte)((calibration_image_crc32 >> 0 * 8) & 0xFF);
                _header[idx + 1] = (byte)((calibration_image_crc32 >> 1 * 8) & 0xFF);
                _header[idx + 2] = (byte)((calibration_image_crc32 >> 2 * 8) & 0xFF);
                _header[idx + 3] = (byte)((calibration_image_crc32 >> 3 * 8) & 0xFF);
                idx += 4;

                Array.Copy(description, 0, _header, idx, description.Length);
                idx += description.Length;
            }
        }

        //Form1 Code
        private const int max_head_length = 196;
        private const int max_firmware_length = 60 * 1024; //60K
        private const int max_configuration_length = 2 * 1024; //2K
        private const int max_calibration_length = 1 * 1024; //1K
        /// <summary>
        /// Largest .bin accepted: 196 + 61440 + 2048 + 1024 = 64708 bytes. buttonSelectFile_Click
        /// rejects larger files, and data_all is sized to this limit.
        /// </summary>
        private const int max_data_all_length = max_head_length + max_firmware_length + max_configuration_length + max_calibration_length;

        /// <summary>
        /// Set when a file loads to the header size plus fw_image_length from the parsed header. It
        /// serves as the progress bar maximum and as its final value.
        /// </summary>
        private int data_all_real_length = 0;

        /// <summary>
        /// data_all holds the file bytes that follow the header, starting at index 0 and padded
        /// with 0xFF. data_header holds the first 196 bytes.
        /// </summary>
        private byte[] data_all = new byte[max_data_all_length];
        private byte[] data_header = new byte[max_head_length];
        private clsFwHeader _clsFwHeader = new clsFwHeader();

        /// <summary>
        /// Shared by every receive loop: it is set true before waiting and cleared once at least
        /// one byte has been read.
        /// </summary>
        private bool wait_for_rcv_date = true;
        /// <summary>
        /// Becomes true only after a file has been fully read and parsed; buttonProgram_Click
        /// refuses to start while it is false.
        /// </summary>
        private bool data_bin_open_ok;
        /// <summary>
        /// Fill count for the reply buffer in each receive loop; it is reset to 0 before each one.
        /// </summary>
        private int received_byte_idx;

        /// <summary>
        /// bootloader_mode is set when a probe reply contains 0x5D and gates buttonProgram_Click.
        /// read_mode_clicked makes later Read Mode clicks only redisplay the cached mode.
        /// </summary>
        private bool bootloader_mode = false;
        private bool read_mode_clicked = false;
        /// <summary>
        /// Set true before each reply scan and cleared when the expected bytes are found; if it is
        /// still true, the step throws.
        /// </summary>
        private bool rcv_error;


        /// <summary>
        /// Fixed at 115200 baud, no parity, 8 data bits and one stop bit. Only PortName changes,
        /// taken from the combo box before Open.
        /// </summary>
        private SerialPort ComPort = new SerialPort("COM1", 115200, Parity.None, 8, StopBits.One);

        public Form1()
        {
            InitializeComponent();

            // The worker is built here, not in InitializeComponent. WorkerReportsProgress must be
            // true, or ReportProgress in DoWork throws InvalidOperationException.
            backgroundFwWorker = new BackgroundWorker();
            backgroundFwWorker.WorkerReportsProgress = true;
            backgroundFwWorker.DoWork += backgroundFwWorker_DoWork;
            backgroundFwWorker.ProgressChanged += backgroundFwWorker_ProgressChanged;
            backgroundFwWorker.RunWorkerCompleted += backgroundFwWorker_RunWorkerCompleted;
        }

        /// <summary>
        /// Fills the combo box with every name from SerialPort.GetPortNames in the order returned,
        /// then sorts the array and shows the first sorted name. With no ports, the list is left
        /// empty and the text is unchanged.
        /// </summary>
        private void buttonPort_Click(object sender, EventArgs e)
        {
            string[] ArrayComPortsNames = null;
            int index = -1;
            String ComPortName = null;

            comboBox1.Items.Clear();

            ArrayComPortsNames = SerialPort.GetPortNames();
            if (ArrayComPortsNames.Length == 0)
                return;
            // ComPortName is still null here, so no name matches it and the loop ends only at the
            // last index, after adding every name.
            do
            {
                index++;
                comboBox1.Items.Add(ArrayComPortsNames[index]);
            }
            while (!((ArrayComPortsNames[index] == ComPortName) ||
            (index == ArrayComPortsNames.GetUpperBound(0))));

            // Sorting happens after the items are added, so only the preselected text follows
            // sorted order. For example, COM3 then COM1 are listed in that order, but COM1 is
            // shown.
            Array.Sort(ArrayComPortsNames);

            if (index == ArrayComPortsNames.GetUpperBound(0))
            {
                ComPortName = ArrayComPortsNames[0];
            }
            comboBox1.Text = ArrayComPortsNames[0];
        }

        /// <summary>
        /// Setting PortName on an open SerialPort throws, so the already-open case returns first.
        /// Open failures are caught and the full exception text is shown in richTextBox1.
        /// </summary>
        private void buttonSelect_Click(object sender, EventArgs e)
        {
            if (ComPort.IsOpen == true)
            {
                richTextBox1.Text = "COM port is already open";
                return;
            }
            else
            {
                try
                {
                    ComPort.PortName = comboBox1.Text;
                    ComPort.Open();
                    richTextBox1.Text = comboBox1.Text + " is Open";
                }
                catch (Exception er)
                {
                    richTextBox1.Text = er.ToString();
                }

                Thread thstart = new Thread(new ThreadStart(NewThread));
            }
        }

        private void NewThread()
        {
            while (true)
            {
                if (ComPort.IsOpen == true)
                {
                    if (ComPort.BytesToRead > 0)
                    {
                        byte rcv_byte = (byte)ComPort.ReadByte();
                        richTextBox1.Text = rcv_byte.ToString();
                    }
                }

            }
        }

        /// <summary>
        /// Probes the device once per session. It sends a two-byte frame and treats any 0x5D reply
        /// byte as bootloader mode; otherwise it reports firmware mode. The probe runs on the UI
        /// thread, so the form does not respond while it waits.
        /// </summary>
        private void buttonReadMode_Click(object sender, EventArgs e)
        {
            if (read_mode_clicked == false)
            {
                richTextBox1.Clear();

                if (ComPort.IsOpen == true)
                {
                    // Set before the exchange, so even a firmware-mode result stays cached until a
                    // successful program clears it.
                    read_mode_clicked = true;

                    byte[] buffer = new byte[2] { 0x00, 0x6C };

                    ComPort.Write(buffer, 0, buffer.Length);

                    // Gives the device 20 ms before the first look at the receive buffer.
                    Thread.Sleep(20);

                    wait_for_rcv_date = true;
                    // Trace with no reply: checks 1, 2 and 3 each sleep 20 ms, and the fourth
                    // makes timeout 4 > 3 and reports firmware mode. Including the first sleep,
                    // about 80 ms pass.
                    int timeout = 0;
                    while (wait_for_rcv_date != false)
                    {
                        // Drains every pending byte. Bytes other than 0x5D are discarded, and a
                        // 0x5D anywhere ends the outer loop.
                        while (ComPort.BytesToRead > 0)
                        {
                            if ((byte)ComPort.ReadByte() == 0x5D)
                            {
                                richTextBox1.Text = "Bootloader mode";
                                bootloader_mode = true;
                                wait_for_rcv_date = false;
                            }
                        }

                        if (wait_for_rcv_date == true)
                        {
                            if (++timeout > 3)
                            {
                                richTextBox1.Text = "Firmware mode";
                                bootloader_mode = false;
                                break;
                            }

                            Thread.Sleep(20);
                        }
                    }
                }
                else
                {
                    // With the port closed, nothing is sent and read_mode_clicked stays false, so
                    // the probe can be run again.
                    MessageBox.Show("UART is not connected");
                    return;
                }
            }
            else
            {
                // Repeat clicks do not contact the device; they only show the cached result.
                if (bootloader_mode == true)
                    richTextBox1.Text = "Bootloader mode";
                else
                    richTextBox1.Text = "Firmware mode";
            }
        }

        private void buttonSend_Click(object sender, EventArgs e)
        {
            byte[] buffer = StringToByteArray(richTextBox1.Text);

            richTextBox1.Clear();

            if (ComPort.IsOpen == true)
            {
                ComPort.Write(buffer, 0, buffer.Length);
                wait_for_rcv_date = true;
                DateTime rcv_deadline = DateTime.UtcNow.AddSeconds(1);
                while (wait_for_rcv_date != false && DateTime.UtcNow < rcv_deadline)
                {
                    while (ComPort.BytesToRead > 0)
                    {
                        byte rcv_byte = (byte)ComPort.ReadByte();
                        richTextBox1.Text += rcv_byte.ToString("x2");
                        wait_for_rcv_date = false;
                    }
                }
            }
        }

        /// <summary>
        /// Converts each pair of hex digits to one byte, so "0A6C" becomes {0x0A, 0x6C}. A pair
        /// that is not hex makes Convert.ToByte throw FormatException, and an odd-length string
        /// makes the final Substring throw ArgumentOutOfRangeException.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Sends the reset frame, waits one second, then repeats the Read Mode probe with the same
        /// timing to see whether the device now answers with 0x5D. It returns early if
        /// bootloader_mode is already set or the port is closed, and it blocks the UI thread
        /// throughout.
        /// </summary>
        private void buttonReset_Click(object sender, EventArgs e)
        {
            richTextBox1.Clear();

            if (bootloader_mode == true)
            {
                richTextBox1.Text = "Already in Bootloader mode";
                return;
            }

            if (ComPort.IsOpen == false)
            {
                MessageBox.Show("UART is not connected");
                return;
            }

            richTextBox1.Text = "Resetting to Bootloader mode, please wait...";

            UartResetCmd();

            // Gives the device one second after the reset frame before probing.
            Thread.Sleep(1000);

            {
                byte[] buffer = new byte[2] { 0x00, 0x6C };
                ComPort.Write(buffer, 0, buffer.Length);

                Thread.Sleep(20);

                wait_for_rcv_date = true;
                int timeout = 0;
                while (wait_for_rcv_date != false)
                {
                    while (ComPort.BytesToRead > 0)
                    {
                        if ((byte)ComPort.ReadByte() == 0x5D)
                        {
                            richTextBox1.Text = "In Bootloader mode now";
                            bootloader_mode = true;
                            wait_for_rcv_date = false;
                        }
                    }

                    if (wait_for_rcv_date == true)
                    {
                        if (++timeout > 3)
                        {
                            richTextBox1.Text = "Cannot enter Bootloader mode";
                            // Only bootloader_mode records the outcome; this handler never changes
                            // read_mode_clicked.
                            bootloader_mode = false;
                            break;
                        }

                        Thread.Sleep(20);
                    }
                }
            }
        }

        /// <summary>
        /// Loads a .bin image. It rejects files larger than 64708 bytes, reads the first 196 bytes
        /// into data_header and parses them, then copies the rest of the file into data_all from
        /// index 0. Only the exact extensions .bin and .BIN are accepted, so .Bin is rejected.
        /// </summary>
        private void buttonSelectFile_Click(object sender, EventArgs e)
        {
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                openFileDialog1.InitialDirectory = openFileDialog1.FileName;
                // Checks file extension which user selected
                if (Path.GetExtension(openFileDialog1.FileName) == ".bin" ||
                   Path.GetExtension(openFileDialog1.FileName) == ".BIN")
                {
                    {
                        // Try to read binary formatted file
                        try
                        {
                            // For binary format
                            BinaryReader bin_reader = new BinaryReader(
                              openFileDialog1.OpenFile(),
                              Encoding.ASCII);

                            // i starts at 0, so the image after the header lands at the start of
                            // data_all, which is where the program step reads from.
                            int i = 0;

                            int file_length = (int)bin_reader.BaseStream.Length;

                            // For example, a 65000-byte file is refused before any buffer is
                            // touched.
                            if (file_length > max_data_all_length)
                            {
                                MessageBox.Show("the firmware bin file size > " + max_data_all_length.ToString("d"));
                                return;
                            }

                            // Both are cleared before reading, so a read or parse exception caught
                            // below leaves no file marked as ready.
                            data_all_real_length = 0;
                            data_bin_open_ok = false;

                            // Fill buffer with 0xFF
                            for (int j = 0; j < data_all.Length; j++)
                            {
                                // Bytes past the end of the file stay 0xFF, so if fw_image_length
                                // exceeds the file's data, the program step sends 0xFF for the
                                // rest.
                                data_all[j] = 0xFF;
                            }

                            //copy header
                            for (int j = 0; j < data_header.Length; j++)
                            {
                                // A file shorter than 196 bytes makes ReadByte throw
                                // EndOfStreamException, which the catch below reports.
                                data_header[j] = bin_reader.ReadByte();
                                data_all_real_length++;
                            }

                            _clsFwHeader.parse(data_header);
                            // For example, fw_image_length 300 gives 196 + 300 = 496. The progress
                            // bar is scaled to this count, whatever the actual file length.
                            data_all_real_length += (int)_clsFwHeader.fw_image_length;

                            //copy image
                            for (; i < file_length - data_header.Length; i++)
                            {
                                // Get a byte from buffer
                                data_all[i] = bin_reader.ReadByte();
                            }

                            bin_reader.Close();

                            // Displays opened file name on TextBox
                            richTextBox2.Text = openFileDialog1.FileName.Substring(
                              openFileDialog1.FileName.LastIndexOf("\\") + 1);

                            {
                                // Set last, once the header is parsed and the whole file has been
                                // copied.
                                data_bin_open_ok = true;
                            }
                        }
                        // If any error was thrown, show error here
                        catch (Exception er)
                        {
                            MessageBox.Show("Error: Could not read file from disk. Error occurred: " +
                              er.Message, "Error");
                        }
                    }
                }
                else
                {
                    MessageBox.Show("File format not supported", "Error");
                }
            }
        }

        /// <summary>
        /// Starts programming only when bootloader_mode is set and a file is loaded. All six
        /// buttons are disabled first so nothing can start a second run or change the port while
        /// the worker uses it. They are re-enabled here if no file is loaded, and otherwise by
        /// backgroundFwWorker_RunWorkerCompleted.
        /// </summary>
        private void buttonProgram_Click(object sender, EventArgs e)
        {
            if (bootloader_mode == false)
            {
                richTextBox2.Text = "Please click Reset button to enter Bootloader mode!";

                return;
            }

            try
            {
                buttonPort.Enabled = false;
                buttonSelect.Enabled = false;
                buttonReadMode.Enabled = false;
                buttonReset.Enabled = false;
                buttonSelectFile.Enabled = false;
                buttonProgram.Enabled = false;


                if (data_bin_open_ok == false)
                {
                    MessageBox.Show("Please select the image file!", "Warning");

                    buttonPort.Enabled = true;
                    buttonSelect.Enabled = true;
                    buttonReadMode.Enabled = true;
                    buttonReset.Enabled = true;
                    buttonSelectFile.Enabled = true;
                    buttonProgram.Enabled = true;

                    return;
                }

                // Called on the UI thread, so the lambda runs directly. Maximum is in bytes,
                // matching the byte counts DoWork reports as progress.
                UpdateControlUsingMethod(() =>
                {
                    progressBarFw.Value = 0;
                    progressBarFw.Maximum = data_all_real_length;
                });

                // Run the BackgroundWorker
                backgroundFwWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        //flash unlock, program and verify
        private void backgroundFwWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread and talks to the device in a fixed order: two unlock
            // commands, a configure frame, the image in chunks, and a final check. Each step
            // writes, waits up to one second for reply bytes and scans them for an expected
            // pattern. A miss throws, and the catch turns any exception into a "fail" Result.
            try
            {
                // Preset to success, so only a thrown exception changes the outcome.
                e.Result = new object[] { "success" };

                // Reply buffers are 48, 16 and 3 bytes. A reply longer than its buffer throws
                // IndexOutOfRangeException, which ends the run as a failure.
                byte[] configure_buffer = new byte[20];
                byte[] xbuf1 = new byte[16];
                byte[] xbuf = new byte[48];

                //FLASH_CONTROL1_UNLOCK
                {
                    received_byte_idx = 0;
                    byte[] buff = new byte[5] { 0xA0, 0x10, 0x00, 0x00, 0x27 };
                    ComPort.Write(buff, 0, buff.Length);
                    Thread.Sleep(20);
                    wait_for_rcv_date = true;
                    // The outer loop stops at the deadline, or as soon as the inner loop has
                    // drained at least one byte. Bytes arriving after a gap in the reply stay in
                    // the port buffer and are read by the next step.
                    DateTime rcv_deadline = DateTime.UtcNow.AddSeconds(1);
                    while (wait_for_rcv_date != false && DateTime.UtcNow < rcv_deadline)
                    {
                        while (ComPort.BytesToRead > 0)
                        {
                            xbuf[received_byte_idx++] = (byte)ComPort.ReadByte();
                            wait_for_rcv_date = false;
                        }
                    }

                    rcv_error = true;
                    for (int i = 0; i < received_byte_idx; i++)
                    {
                        // Success needs 0x53 followed by 0x42 anywhere in the received bytes.
                        if (xbuf[i] == 0x53 && xbuf[i + 1] == 0x42)
                        {
                            rcv_error = false;
                            break;
                        }
                    }

                    if (rcv_error == true)
                    {
                        throw new System.Exception("Unable to unlock FLASH1");
                    }
                }

                //FLASH_CONTROL2_UNLOCK
                {
                    received_byte_idx = 0;
                    byte[] buff = new byte[5] { 0xA0, 0x12, 0x01, 0x00, 0x14 };
                    ComPort.Write(buff, 0, buff.Length);
                    Thread.Sleep(20);
                    wait_for_rcv_date = true;
                    DateTime rcv_deadline = DateTime.UtcNow.AddSeconds(1);
                    while (wait_for_rcv_date != false && DateTime.UtcNow < rcv_deadline)
                    {
                        while (ComPort.BytesToRead > 0)
                        {
                            xbuf1[received_byte_idx++] = (byte)ComPort.ReadByte();
                            wait_for_rcv_date = false;
                        }
                    }

                    rcv_error = true;
                    for (int i = 0; i < received_byte_idx; i++)
                    {
                        // Any single 0x12 byte in the reply counts as success.
                        if (xbuf1[i] == 0x12)
                        {
                            rcv_error = false;
                            break;
                        }
                    }

                    if (rcv_error == true)
                    {
                        throw new System.Exception("Unable to unlock FLASH2");
                    }
                }

                //FLASH_CONTROL_CONFIGURE
                {
                    // Frame layout: bytes 0–15 are the header nonce, and bytes 16–19 are
                    // fw_image_flags most significant byte first. That is the reverse of the
                    // file's byte order, so 0x04030201 is sent as 04 03 02 01.
                    for (int i = 0; i < _clsFwHeader.nonce.Length; i++)
                        configure_buffer[i] = _clsFwHeader.nonce[i];
                    configure_buffer[16] = (byte)((_clsFwHeader.fw_image_flags >> 24) & 0xFF);
                    configure_buffer[17] = (byte)((_clsFwHeader.fw_image_flags >> 16) & 0xFF);
                    configure_buffer[18] = (byte)((_clsFwHeader.fw_image_flags >> 8) & 0xFF);
                    configure_buffer[19] = (byte)((_clsFwHeader.fw_image_flags >> 0) & 0xFF);
                    // Unlike the other commands, no 20 ms pause follows this write; the one-second
                    // deadline alone covers the wait.
                    ComPort.Write(configure_buffer, 0, configure_buffer.Length);

                    received_byte_idx = 0;
                    wait_for_rcv_date = true;
                    DateTime rcv_deadline = DateTime.UtcNow.AddSeconds(1);
                    while (wait_for_rcv_date != false && DateTime.UtcNow < rcv_deadline)
                    {
                        while (ComPort.BytesToRead > 0)
                        {
                            xbuf1[received_byte_idx++] = (byte)ComPort.ReadByte();
                            wait_for_rcv_date = false;
                        }
                    }

                    rcv_error = true;
                    for (int i = 0; i < received_byte_idx; i++)
                    {
                        // The reply must contain the pair 0x90 0x00.
                        if (xbuf1[i] == 0x90 && xbuf1[i + 1] == 0x00)
                        {
                            rcv_error = false;
                            break;
                        }
                    }

                    if (rcv_error == true)
                    {
                        throw new System.Exception("Unable to unlock FLASH3");
                    }
                }

                //FLASH_CONTROL_PROGRAM
                {
                    // A 130-byte chunk fits the one-byte length at buff[4]. For fw_image_length
                    // 300, chunks of 130, 130 and 40 bytes are sent; buff[4] becomes 40 only for
                    // the last chunk, and copied_length reports 130, 260 and 300.
                    int max_write_length = 130;
                    int bytes_may_get = 0;
                    int copied_length = 0;
                    // A length of 0 skips the loop and goes straight to the final check.
                    int n = (int)_clsFwHeader.fw_image_length;

                    byte[] buff = new byte[max_write_length + 5];

                    byte[] xbuf2 = new byte[3];

                    // Five-byte command header reused for every chunk; bytes 0–3 never change.
                    buff[0] = 0xA0;
                    buff[1] = 0x20;
                    buff[2] = 0x00;
                    buff[3] = 0x00;
                    buff[4] = (byte)max_write_length;
                    while (n > 0)
                    {
                        if (n > max_write_length)
                            bytes_may_get = max_write_length;
                        else
                        {
                            bytes_may_get = n;
                            buff[4] = (byte)bytes_may_get;
                        }

                        // Chunks are taken from data_all in order, so chunk k starts at index
                        // 130*k.
                        Array.Copy(data_all, copied_length, buff, 5, bytes_may_get);
                        copied_length += bytes_may_get;
                        if (bytes_may_get > 0)
                        {
                            //send cmd
                            ComPort.Write(buff, 0, 5);

                            // The reply to the header is read into xbuf2 but not examined; its
                            // only effect is the wait before the data goes out.
                            received_byte_idx = 0;
                            wait_for_rcv_date = true;
                            DateTime rcv_deadline = DateTime.UtcNow.AddSeconds(1);
                            while (wait_for_rcv_date != false && DateTime.UtcNow < rcv_deadline)
                            {
                                while (ComPort.BytesToRead > 0)
                                {
                                    xbuf2[received_byte_idx++] = (byte)ComPort.ReadByte();
                                    wait_for_rcv_date = false;
                                }
                            }

                            //send data
                            ComPort.Write(buff, 5, bytes_may_get);

                            // xbuf2 is refilled from index 0 with the reply to the data.
                            received_byte_idx = 0;
                            wait_for_rcv_date = true;
                            rcv_deadline = DateTime.UtcNow.AddSeconds(1);
                            while (wait_for_rcv_date != false && DateTime.UtcNow < rcv_deadline)
                            {
                                while (ComPort.BytesToRead > 0)
                                {
                                    xbuf2[received_byte_idx++] = (byte)ComPort.ReadByte();
                                    wait_for_rcv_date = false;
                                }
                            }

                            rcv_error = true;
                            for (int i = 0; i < received_byte_idx; i++)
                            {
                                // Either a single 0x20 or the pair 0x90 0x00 counts as an accepted
                                // chunk; anything else fails the run with the message below.
                                if (xbuf2[i] == 0x20)
                                {
                                    rcv_error = false;
                                    break;
                                }
                                if (xbuf2[i] == 0x90 && xbuf2[i + 1] == 0x00)
                                {
                                    rcv_error = false;
                                    break;
                                }
                            }

                            if (rcv_error == true)
                            {
                                throw new System.Exception("Unable to unlock FLASH6");
                            }
                        }

                        //Write
                        {
                            // Report progress
                            (sender as BackgroundWorker).ReportProgress(copied_length, null);

                            // Compute number of bytes remaining
                            n = n - bytes_may_get;
                        }
                    }

                    //CRC32 Read and Compare
                    {
                        // Sends a fixed five-byte command after the last chunk. Success rests only
                        // on finding the pair 0x90 0x00 or 0x60 0x00 in the reply.
                        received_byte_idx = 0;
                        byte[] buff1 = new byte[5] { 0xA0, 0x21, 0x00, 0x00, 0x00 };
                        ComPort.Write(buff1, 0, buff1.Length);

                        Thread.Sleep(20);
                        wait_for_rcv_date = true;
                        DateTime rcv_deadline = DateTime.UtcNow.AddSeconds(1);
                        while (wait_for_rcv_date != false && DateTime.UtcNow < rcv_deadline)
                        {
                            while (ComPort.BytesToRead > 0)
                            {
                                xbuf1[received_byte_idx++] = (byte)ComPort.ReadByte();
                                wait_for_rcv_date = false;
                            }
                        }

                        rcv_error = true;
                        for (int i = 0; i < received_byte_idx; i++)
                        {
                            if ((xbuf1[i] == 0x90 && xbuf1[i + 1] == 0x00) || 
                                (xbuf1[i] == 0x60 && xbuf1[i + 1] == 0x00))
                            {
                                rcv_error = false;
                                break;
                            }
                        }

                        if (rcv_error == true)
                        {
                            throw new System.Exception("CRC error");
                        }

                        // Report progress
                        (sender as BackgroundWorker).ReportProgress((int)_clsFwHeader.fw_image_length, null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Shown from the worker thread. DoWork does not return until the box is closed, so
                // RunWorkerCompleted follows the dismissal.
                MessageBox.Show(ex.Message);

                e.Result = new object[] { "fail" };
            }
        }

        /// <summary>
        /// The value is a byte count, not a percentage. It stays within range because
        /// buttonProgram_Click set Maximum to the header size plus the image length, which exceeds
        /// every reported copied_length.
        /// </summary>
        private void backgroundFwWorker_ProgressChanged(object sender,
          ProgressChangedEventArgs e)
        {
            progressBarFw.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns. On "fail" it re-enables the buttons but
        /// keeps bootloader_mode, so Program can be retried without Reset. On success it clears
        /// bootloader_mode and read_mode_clicked, so the next image needs Reset or Read Mode first.
        /// </summary>
        private void backgroundFwWorker_RunWorkerCompleted(
          object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // DoWork sets Result before its first step and again in its catch, so the first
                // element is "success" or "fail".
                object[] result = (object[])e.Result;

                if (result[0].ToString() == "fail")
                {
                    MessageBox.Show("Data corruption error detected during firmware program",
                          "Error",
                          MessageBoxButtons.OK,
                          MessageBoxIcon.Stop);

                    progressBarFw.Value = 0;

                    buttonPort.Enabled = true;
                    buttonSelect.Enabled = true;
                    buttonReadMode.Enabled = true;
                    buttonReset.Enabled = true;
                    buttonSelectFile.Enabled = true;
                    buttonProgram.Enabled = true;

                    return;
                }

                // Fills the bar to its maximum, since the last report from DoWork covered only the
                // image length.
                progressBarFw.Value = data_all_real_length;

                System.Windows.Forms.MessageBox.Show("Firmware is programmed successfully!");



                {
                    wait_for_rcv_date = true;
                    read_mode_clicked = false;
                    bootloader_mode = false;
                    richTextBox1.Clear();
                    richTextBox2.Clear();
                    progressBarFw.Value = 0;

                    buttonPort.Enabled = true;
                    buttonSelect.Enabled = true;
                    buttonReadMode.Enabled = true;
                    buttonReset.Enabled = true;
                    buttonSelectFile.Enabled = true;
                    buttonProgram.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Error",
                             MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        /// <summary>
        /// Runs method on the UI thread. From another thread, Invoke blocks the caller until the
        /// delegate has finished there; on the UI thread it is called directly.
        /// </summary>
        public void UpdateControlUsingMethod(MethodInvoker method)
        {
            if (InvokeRequired)
            {
                Invoke(method);
            }
            else
            {
                method();
            }
        }

        /// <summary>
        /// Builds and sends a nine-byte frame whose byte 7 is a checksum chosen so that bytes 0–7
        /// sum to 0 modulo 256; byte 8 is fixed. Worked example: bytes 0–6 sum to 630, which wraps
        /// to 0x76; 0xFF - 0x76 + 1 = 0x8A, and 0x76 + 0x8A = 0x100.
        /// </summary>
        public void UartResetCmd()
        {
            int nl = 9;

            int i = 0;
            byte[] buff = new byte[nl];

            buff[0] = 0x7F;
            buff[1] = 0xA5;
            buff[2] = 0x00;
            buff[3] = 0x06;
            buff[4] = 0x02;
            buff[5] = 0xA5;
            buff[6] = 0xA5;
            buff[7] = 0x00;
            buff[8] = 0xFF;

            // buff[7] starts at 0 and the loop stops before it, so only bytes 0–6 are summed, with
            // byte addition wrapping modulo 256.
            for (i = 0; i < (nl - 2); i++)
            {
                buff[nl - 2] += buff[i];
            }

            // Two's complement of the sum. A sum of 0 gives 256, which the byte cast turns into 0.
            buff[nl - 2] = (byte)(0xFF - buff[nl - 2] + 0x01);

            ComPort.Write(buff, 0, nl);
        }
    }
}
