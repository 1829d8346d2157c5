/*
 * Each Form1Tests case clicks Form1's buttons against its own TS80003_Device process, which gets a
 * fresh pseudo-terminal link and flash file. Form() builds the window and a timer that answers
 * dialogs. Click and WaitForMessages pump the message loop, and only that pumping lets the timer
 * record message boxes and fill in the file dialog. After each program or CRC step the device
 * writes its flash to flash_file, so a test can compare that file with the image it sent.
 * FormRulesTests checks header packing and hex parsing with no device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TS80003_App.Tests
{
    // Each test drives a new Form1, as Program.Main builds it, against a board stand-in of its own
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this static counter gives each test its own
        /// port, e.g. the first gets /dev/ttyUSB90 and the next /dev/ttyUSB91.
        /// </summary>
        private static int devices_started = 0;

        /// <summary>
        /// This initializer bumps the counter, so WriteFirmware sees the value after it: port
        /// /dev/ttyUSB90 pairs with firmware1.bin.
        /// </summary>
        private readonly string port = "/dev/ttyUSB" + (90 + devices_started++);
        /// <summary>
        /// The file starts empty, and the device overwrites it on every program or CRC step with
        /// exactly the bytes programmed so far.
        /// </summary>
        private readonly string flash_file = Path.GetTempFileName();
        private readonly Process device;
        private Form1 form;
        private System.Windows.Forms.Timer dialog_timer;
        private readonly HashSet<Form> answered = new HashSet<Form>();

        private readonly List<string> messages = new List<string>(); // message boxes shown, in order
        private string file_to_open;                                  // what the user types into the file dialog
        private int bar_at_message;

        public Form1Tests()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // The device takes the link path first and the flash file second. Both executable path
            // and flash file are quoted in case they hold spaces.
            device = Process.Start(new ProcessStartInfo("mono",
                "\"" + Path.Combine(dir, "TS80003_Device.exe") + "\" " + port + " \"" + flash_file + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The device prints this line only after the symlink exists, so waiting here keeps
            // OpenPort from racing the link.
            device.StandardOutput.ReadLine(); // linked and listening
        }

        // The window and its dialog answerer are made on the test's own thread, which runs their messages
        private Form1 Form()
        {
            // Built on first use. A test that swaps in a new Form1 keeps the same timer, and
            // AnswerDialogs skips whatever form holds then.
            if (form == null)
            {
                form = new Form1();
                form.Show();
                // A Forms timer only ticks while this thread pumps messages, that is inside
                // Click's DoEvents or WaitForMessages.
                dialog_timer = new System.Windows.Forms.Timer { Interval = 50 };
                dialog_timer.Tick += AnswerDialogs;
                dialog_timer.Start();
            }
            return form;
        }

        public void Dispose()
        {
            // The timer goes first so no tick runs against a disposed window. Deleting port
            // removes the symlink the device made.
            dialog_timer?.Dispose();
            form?.Dispose();
            device.Kill();
            File.Delete(port);
            File.Delete(flash_file);
        }

        private T Get<T>(string name) where T : Control
        {
            return (T)Form().Controls[name];
        }

        private void Click(string button)
        {
            // PerformClick runs the handler at once; DoEvents then handles what it queued,
            // including timer ticks.
            Get<Button>(button).PerformClick();
            Application.DoEvents();
        }

        // Answers each window a job opens as a user would: a message box is read and closed,
        // the file dialog gets file_to_open typed in and Open pressed
        private void AnswerDialogs(object sender, EventArgs e)
        {
            // Copied to a list because closing or opening dialogs changes OpenForms while it is
            // walked.
            foreach (Form dialog in Application.OpenForms.Cast<Form>().ToList())
            {
                if (dialog == form)
                    continue;
                // Message boxes are told apart by a private msgbox_text field; any other window is
                // taken to be the file dialog.
                FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                if (text == null)
                {
                    // Not recorded in answered, so this repeats on each tick until the dialog is
                    // gone.
                    dialog.ActiveControl.Text = file_to_open;
                    dialog.Controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
                }
                else if (answered.Add(dialog))
                {
                    // The bar's value when the box appeared, so a test can check that programming
                    // reached the end before reporting.
                    bar_at_message = Get<ProgressBar>("progressBarFw").Value;
                    messages.Add((string)text.GetValue(dialog));
                    // Close is deferred rather than done inside this tick, which is still
                    // enumerating open forms.
                    dialog.BeginInvoke((MethodInvoker)dialog.Close);
                }
            }
        }

        private void WaitForMessages(int count)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (messages.Count < count)
            {
                // Fails after 60 s and lists what arrived, so a missing box shows which step
                // stalled.
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(60), "timed out; messages: " + string.Join(" | ", messages));
                // Without this pumping the timer never ticks and messages never grows.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private void OpenPort()
        {
            Click("buttonPort");
            // The port is typed in rather than picked, so the test works whatever order the list
            // is in.
            Get<ComboBox>("comboBox1").Text = port;
            Click("buttonSelect");
        }

        // A .bin as the firmware tools write it: the 196-byte header, then the image
        private string WriteFirmware(byte[] image, uint image_length, string extension = ".bin")
        {
            // Only the image length is set; every other header field keeps its default.
            Form1.clsFwHeader header = new Form1.clsFwHeader { fw_image_length = image_length };
            byte[] bytes = new byte[196];
            header.get(ref bytes);
            // a folder of their own: Mono's file dialog can hang closing on a folder of pictures
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "TS80003_App.Tests")).FullName;
            string path = Path.Combine(folder, "firmware" + devices_started + extension);
            // The header comes first and the image follows. The header's length may differ from
            // the image actually appended, as in the refused-program test.
            File.WriteAllBytes(path, bytes.Concat(image).ToArray());
            return path;
        }

        private void SelectFirmware(string path)
        {
            // Set before the click, because the dialog opens during the click and the timer types
            // this path into it.
            file_to_open = path;
            Click("buttonSelectFile");
        }

        [Fact]
        public void Start_BuildsTheWindowWithItsIconAndTitle()
        {
            Assert.NotNull(Form().Icon);
            Assert.Equal("TS80003 Programming App", Form().Text);
        }

        [Fact]
        public void Port_ListsTheBoardsPort()
        {
            Click("buttonPort");
            Assert.Contains(port, Get<ComboBox>("comboBox1").Items.Cast<string>());
        }

        [Fact]
        public void SelectPort_OpensThePortOnce()
        {
            // With nothing in the port box the open fails, and the exception text is shown.
            Click("buttonSelect"); // no port picked yet
            Assert.StartsWith("System.ArgumentException", Get<RichTextBox>("richTextBox1").Text);
            OpenPort();
            Assert.Equal(port + " is Open", Get<RichTextBox>("richTextBox1").Text);
            Click("buttonSelect");
            Assert.Equal("COM port is already open", Get<RichTextBox>("richTextBox1").Text);
        }

        [Fact]
        public void ReadMode_ReadsFirmwareModeFromTheBoard()
        {
            OpenPort();
            Click("buttonReadMode");
            Assert.Equal("Firmware mode", Get<RichTextBox>("richTextBox1").Text);
        }

        [Fact]
        public void ReadModeAndReset_WithNoPortOpen_SayUartIsNotConnected()
        {
            OpenPort();
            // The device never leaves bootloader mode once reset, so this state outlives the
            // window disposed next.
            Click("buttonReset"); // an earlier run left the board in its bootloader
            form.Dispose();
            form = new Form1();
            form.Show();

            // The new window has no port open, so both buttons report that before asking the
            // board.
            Click("buttonReadMode");
            Click("buttonReset");
            WaitForMessages(2);
            Assert.Equal(new[] { "UART is not connected", "UART is not connected" }, messages);

            OpenPort();
            Click("buttonReadMode"); // now asks the board
            Assert.Equal("Bootloader mode", Get<RichTextBox>("richTextBox1").Text);
        }

        [Fact]
        public void Reset_EntersBootloaderModeOnce()
        {
            OpenPort();
            Click("buttonReset");
            Assert.Equal("In Bootloader mode now", Get<RichTextBox>("richTextBox1").Text);
            Click("buttonReset");
            Assert.Equal("Already in Bootloader mode", Get<RichTextBox>("richTextBox1").Text);
            Click("buttonReadMode"); // the board itself now says so
            Assert.Equal("Bootloader mode", Get<RichTextBox>("richTextBox1").Text);
        }

        [Fact]
        public void SelectFirmware_TakesABinAndRefusesOtherFiles()
        {
            string bin = WriteFirmware(new byte[] { 1, 2, 3 }, 3);
            SelectFirmware(bin);
            Assert.EndsWith(Path.GetFileName(bin), Get<RichTextBox>("richTextBox2").Text);

            SelectFirmware(WriteFirmware(new byte[] { 1, 2, 3 }, 3, ".hex"));
            WaitForMessages(1);
            Assert.Equal("File format not supported", messages[0]);
        }

        [Fact]
        public void Program_WritesTheImageIntoTheBoardsFlash()
        {
            // i * 7 wraps at 256 (i = 40 gives 280, stored as 24), so a chunk written at the wrong
            // address would change the flash file.
            byte[] image = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            OpenPort();
            Click("buttonReset");
            SelectFirmware(WriteFirmware(image, (uint)image.Length));
            Click("buttonProgram");
            WaitForMessages(1);
            Assert.Equal("Firmware is programmed successfully!", messages[0]);
            Assert.Equal(Get<ProgressBar>("progressBarFw").Maximum, bar_at_message);
            // The device saves exactly flash_length bytes, so equality means nothing was added or
            // lost.
            Assert.Equal(image, File.ReadAllBytes(flash_file));
        }

        [Fact]
        public void Program_AfterAFileTooShortToRead_AsksForTheImage()
        {
            OpenPort();
            Click("buttonReset");
            string bin = WriteFirmware(new byte[] { 1, 2, 3 }, 3);
            SelectFirmware(bin);
            // 100 bytes is less than the 196-byte header, so the second selection cannot read it.
            File.WriteAllBytes(bin, new byte[100]); // shorter than the header
            SelectFirmware(bin);
            Click("buttonProgram");
            WaitForMessages(2);
            Assert.StartsWith("Error: Could not read file from disk.", messages[0]);
            Assert.Equal("Please select the image file!", messages[1]);
        }

        [Fact]
        public void Program_WhenTheBoardStopsAnswering_GivesUp()
        {
            OpenPort();
            Click("buttonReset");
            SelectFirmware(WriteFirmware(new byte[] { 1, 2, 3 }, 3));
            // SIGSTOP freezes the device without closing its line, so writes succeed but no reply
            // ever comes.
            Process.Start("kill", "-STOP " + device.Id).WaitForExit(); // the board stops answering
            Click("buttonProgram");
            WaitForMessages(2);
            Assert.Equal("Unable to unlock FLASH1", messages[0]);
        }

        [Fact]
        public void Program_OutsideBootloaderMode_AsksForReset()
        {
            OpenPort();
            SelectFirmware(WriteFirmware(new byte[] { 1, 2, 3 }, 3));
            Click("buttonProgram");
            Assert.Equal("Please click Reset button to enter Bootloader mode!", Get<RichTextBox>("richTextBox2").Text);
        }

        [Fact]
        public void Program_RefusedByTheBoard_ReportsDataCorruptionAndFreesTheButtons()
        {
            OpenPort();
            Click("buttonReset");
            // The header claims 61 * 1024 = 62464 bytes. The device refuses with 6A 84 once
            // flash_length plus a frame would pass 60 * 1024 = 61440.
            SelectFirmware(WriteFirmware(new byte[0], 61 * 1024)); // past the board's 60K flash
            Click("buttonProgram");
            WaitForMessages(2);
            Assert.Equal("Data corruption error detected during firmware program", messages[1]);
            Assert.All(new[] { "buttonPort", "buttonSelect", "buttonReadMode", "buttonReset", "buttonSelectFile", "buttonProgram" },
                button => Assert.True(Get<Button>(button).Enabled, button));
        }
    }

    public class FormRulesTests
    {
        [Fact]
        public void FwHeader_ParseReadsBackEveryFieldThatGetWrote()
        {
            Form1.clsFwHeader written = new Form1.clsFwHeader
            {
                header_type = 1, header_length = 196, fw_ver_minor = 2, fw_ver_major = 3,
                hw_ver_minor = 4, hw_ver_major = 5, fw_date_day = 10, fw_date_month = 12, fw_date_year = 26,
                fw_image_flags = 0x01020304, fw_image_length = 0x0000F000, fw_image_crc32 = 0xDEADBEEF,
                configuration_image_flags = 0x11121314, configuration_image_length = 0x800, configuration_image_crc32 = 0x21222324,
                calibration_image_flags = 0x31323334, calibration_image_length = 0x400, calibration_image_crc32 = 0x41424344
            };
            // Distinct bytes in nonce and at the ends of each array show whether they land at
            // their own offsets.
            for (int i = 0; i < 16; i++)
                written.nonce[i] = (byte)(0xA0 + i);
            written.part_number[0] = 0x50;
            written.manufacturer[9] = 0x4D;
            written.hw_model[14] = 0x48;
            // description[99] is the header's last byte, so it must land at bytes[195].
            written.description[99] = 0x44;
            byte[] bytes = new byte[196];
            written.get(ref bytes);

            // little-endian, each at its offset
            Assert.Equal(new byte[] { 0x04, 0x03, 0x02, 0x01 }, bytes.Skip(60).Take(4));
            // fw_image_crc32 sits at 68, so fw_image_length fills 64 to 67 between them.
            Assert.Equal(new byte[] { 0xEF, 0xBE, 0xAD, 0xDE }, bytes.Skip(68).Take(4));
            Assert.Equal(0x44, bytes[195]);

            Form1.clsFwHeader read = new Form1.clsFwHeader();
            read.parse(bytes);
            // Every public field is compared, so a field that get writes and parse skips fails
            // here.
            foreach (FieldInfo field in typeof(Form1.clsFwHeader).GetFields())
                Assert.Equal(field.GetValue(written), field.GetValue(read));
        }

        [Fact]
        public void StringToByteArray_ReadsHexPairs()
        {
            // Upper and lower case hex digits both parse, as in C and c.
            Assert.Equal(new byte[] { 0x00, 0x6C, 0xA5, 0xff }, Form1.StringToByteArray("006Ca5FF"));
        }
    }
}
