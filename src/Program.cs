/*
 * Runs ClipShareApp's message loop on the single-threaded apartment thread that Windows Forms
 * needs.
 */
using System;
using System.Windows.Forms;

namespace clip.share {
  static class Program {
    [STAThread]
    static void Main() {
      Application.Run(new ClipShareApp());
    }
  }
}
