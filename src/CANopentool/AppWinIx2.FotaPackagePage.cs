/*
 * Provides the FOTA package page of this form. Choosing init.lua takes its header version and can
 * fill in the two sibling Lua scripts found in the same folder. Version boxes record format errors
 * in errorProvider1, and the generate button refuses to run while some of those errors are set.
 * Generation collects every filled path with its paired version, writes a .fwp package through
 * FOTA.CreatePackage, and then writes a DESC.json summary beside it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CrossFireIXTool;


namespace CANopentool
{
  public partial class AppWinIx2 : Form
  {
    /// <summary>
    /// The file must be named init.lua, and its first line must carry a valid version header. A
    /// wrong name or a wrong header only shows a message box and writes to the console.
    /// </summary>
    private void button37_Click(object sender, EventArgs e)
    {
      wifi_fileDialog.Filter = "LUA files (*.lua)|*.lua";

      if (wifi_fileDialog.ShowDialog() == DialogResult.OK)
      {
        if (Path.GetFileName(wifi_fileDialog.FileName) == "init.lua")
        {
          Regex version = new Regex(@"^-- IX LUA script v(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$");

          string[] lines = File.ReadAllLines(wifi_fileDialog.FileName);

          // An empty file fails the length test instead of throwing on lines[0].
          if (lines.Length > 0 && version.IsMatch(lines[0]))
          {
            // The strict match has already passed, so group 1 of this looser pattern holds just
            // the dotted version.
            Match versionMatch = Regex.Match(lines[0], @"-- IX LUA script v(.*)$");

            textBox18.Text = wifi_fileDialog.FileName;
            textBox23.Text = versionMatch.Groups[1].Value;

            if (File.Exists(Path.GetDirectoryName(wifi_fileDialog.FileName) + "\\network_handler.lua"))
            {
              // A network_handler.lua path chosen from a different folder is not replaced. The box
              // is overwritten only if it is empty or already points into the init.lua folder.
              if ((!String.IsNullOrEmpty(textBox16.Text) && Path.GetDirectoryName(textBox16.Text) == Path.GetDirectoryName(wifi_fileDialog.FileName)) || String.IsNullOrEmpty(textBox16.Text))
              {
                textBox16.Text = Path.GetDirectoryName(wifi_fileDialog.FileName) + "\\network_handler.lua";
                textBox24.Text = versionMatch.Groups[1].Value;
              }
            }

            if (File.Exists(Path.GetDirectoryName(wifi_fileDialog.FileName) + "\\wifi_settings.lua"))
            {
              // wifi_settings.lua follows the same rule as network_handler.lua, and it also
              // inherits init.lua's version.
              if ((!String.IsNullOrEmpty(textBox17.Text) && Path.GetDirectoryName(textBox17.Text) == Path.GetDirectoryName(wifi_fileDialog.FileName)) || String.IsNullOrEmpty(textBox17.Text))
              {
                textBox17.Text = Path.GetDirectoryName(wifi_fileDialog.FileName) + "\\wifi_settings.lua";
                textBox25.Text = versionMatch.Groups[1].Value;
              }
            }
          }
          else
          {
            MessageBox.Show("LUA init file has wrong format!");
            System.Console.WriteLine("LUA init file has wrong format!");
          }
        }
        else
        {
          MessageBox.Show("Wrong LUA file selected!");
          System.Console.WriteLine("Wrong LUA file selected!");
        }
      }
    }

    /// <summary>
    /// The expected file name and the matching path and version boxes are passed on for the network
    /// handler script.
    /// </summary>
    private void button34_Click(object sender, EventArgs e)
    {
      IX_FOTAPage_ChooseLuaClick(wifi_fileDialog, "network_handler.lua", textBox16, textBox24);
    }

    private void button35_Click(object sender, EventArgs e)
    {
      IX_FOTAPage_ChooseLuaClick(wifi_fileDialog, "wifi_settings.lua", textBox17, textBox25);
    }

    private void button36_Click(object sender, EventArgs e)
    {
      // Generation is blocked while textBox22, textBox24 or textBox25 shows a validation error.
      // Other boxes are not consulted.
      if ((String.IsNullOrEmpty(errorProvider1.GetError(textBox22))) && (String.IsNullOrEmpty(errorProvider1.GetError(textBox24))) && (String.IsNullOrEmpty(errorProvider1.GetError(textBox25))))
      {
        saveFileDialog1.Filter = "Firmware package files (*.fwp)|*.fwp";

        List<FirmwareFileInfo> pkgFiles = new List<FirmwareFileInfo>();

        // Each component is added only if its path box is filled, and it takes the version from
        // its paired box. File.ReadAllBytes runs here, before the user picks a destination.
        if (!String.IsNullOrEmpty(textBox15.Text))
        {
          pkgFiles.Add(new FirmwareFileInfo { Type = FirmwareType.Bootloader, Data = File.ReadAllBytes(textBox15.Text), Version = textBox21.Text });
        }

        if (!String.IsNullOrEmpty(textBox14.Text))
        {
          pkgFiles.Add(new FirmwareFileInfo { Type = FirmwareType.Application, Data = File.ReadAllBytes(textBox14.Text), Version = textBox20.Text });
        }

        if (!String.IsNullOrEmpty(textBox19.Text))
        {
          pkgFiles.Add(new FirmwareFileInfo { Type = FirmwareType.NodeMCU, Data = File.ReadAllBytes(textBox19.Text), Version = textBox22.Text });
        }

        if (!String.IsNullOrEmpty(textBox18.Text))
        {
          pkgFiles.Add(new FirmwareFileInfo { Type = FirmwareType.LuaInit, Data = File.ReadAllBytes(textBox18.Text), Version = textBox23.Text });
        }

        if (!String.IsNullOrEmpty(textBox16.Text))
        {
          pkgFiles.Add(new FirmwareFileInfo { Type = FirmwareType.LuaNetworkHandler, Data = File.ReadAllBytes(textBox16.Text), Version = textBox24.Text });
        }

        if (!String.IsNullOrEmpty(textBox17.Text))
        {
          pkgFiles.Add(new FirmwareFileInfo { Type = FirmwareType.LuaWifiSettings, Data = File.ReadAllBytes(textBox17.Text), Version = textBox25.Text });
        }

        // An empty list shows a message and opens no dialog, and cancelling the save dialog writes
        // nothing.
        if (pkgFiles.Count > 0)
        {
          if (saveFileDialog1.ShowDialog() == DialogResult.OK)
          {
            byte[] pkg = FOTA.CreatePackage(1, 1, pkgFiles);
            File.WriteAllBytes(saveFileDialog1.FileName, pkg);

            FileInfo fileInfo = new FileInfo(saveFileDialog1.FileName);

            DescriptionFile descFile = new DescriptionFile
            {
              UpdateCreationTime = fileInfo.LastWriteTime.ToString("s", CultureInfo.InvariantCulture),
              UpdateFilename = Path.GetFileName(saveFileDialog1.FileName),
              UpdateSize = (uint)pkg.Length,
              Bootloader = String.IsNullOrEmpty(textBox21.Text) ? "0.0.0.0" : textBox21.Text,
              Application = String.IsNullOrEmpty(textBox20.Text) ? "0.0.0.0" : textBox20.Text,
              NodeMCU = String.IsNullOrEmpty(textBox22.Text) ? "0.0.0.0" : textBox22.Text,
              LUAInit = String.IsNullOrEmpty(textBox23.Text) ? "0.0.0.0" : textBox23.Text,
              LUANetworkHandler = String.IsNullOrEmpty(textBox24.Text) ? "0.0.0.0" : textBox24.Text,
              LUAWiFiSettings = String.IsNullOrEmpty(textBox25.Text) ? "0.0.0.0" : textBox25.Text,
            };
            // DESC.json always sits in the package's folder, so a second package saved there
            // replaces the earlier description.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(saveFileDialog1.FileName), "DESC.json"), FOTA.DescriptionFileToJson(descFile));

            MessageBox.Show(this,
              "Firmware package '" + Path.GetFileName(saveFileDialog1.FileName) + "' was generated!",
              "Success",
              MessageBoxButtons.OK,
              MessageBoxIcon.Asterisk);
          }
        }
        else
        {
          MessageBox.Show("Please specify at least one file before attempting to generate a firmware package!");
          System.Console.WriteLine("Please specify at least one file before attempting to generate a firmware package!");
        }
      }
      else
      {
        MessageBox.Show("Please input correct information before attempting to generate a firmware package!");
        System.Console.WriteLine("Please input correct information before attempting to generate a firmware package!");
      }
    }

    /// <summary>
    /// Any TextBox can use this handler. It sets or clears the error text but never cancels, so an
    /// invalid box still lets focus move on.
    /// </summary>
    private void versionTextBox_Validating(object sender, CancelEventArgs e)
    {
      var tb = sender as TextBox;

      if (tb != null)
      {
        Regex version = new Regex(@"^(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$");

        if ((String.IsNullOrEmpty(tb.Text) == false) && (version.IsMatch(tb.Text) == false))
        {
          this.errorProvider1.SetError(tb, "Expected version format is: a.b.c.d");
        }
        else
        {
          this.errorProvider1.SetError(tb, "");
        }
      }

      return;
    }
  }
}
