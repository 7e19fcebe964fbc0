// Stand-in for Photino.NET's native window, whose native part cannot load on this machine's C library;
// built with -p:WindowStandIn=true. It shows nothing: it prints what a person would see, and while
// WaitForClose runs it reads standard input: "size W H" resizes, "move X Y" moves, "close" or the end
// of input closes.
using System.Drawing;

namespace Photino.NET
{
    public delegate bool NetClosingDelegate(object sender, EventArgs e);

    public class PhotinoWindow
    {
        public PhotinoWindow(PhotinoWindow parent = null)
        {
        }

        public string IconFile { get; set; }
        public string Title { get; set; }
        public bool UseOsDefaultSize { get; set; }
        public bool Resizable { get; set; }
        public bool Centered { get; set; }
        public Size Size { get; set; } = new(800, 600);
        public Point Location { get; set; }

        public event EventHandler WindowCreated;
        public event EventHandler<Size> WindowSizeChangedHandler;
        public event EventHandler<Point> WindowLocationChangedHandler;
        public event NetClosingDelegate WindowClosing;

        public void SetDevToolsEnabled(bool enabled) => Console.WriteLine($"dev tools {(enabled ? "on" : "off")}");

        public void SetContextMenuEnabled(bool enabled)
        {
        }

        public void SetWidth(int width) => Resize(new Size(width, Size.Height));

        public void SetHeight(int height) => Resize(new Size(Size.Width, height));

        public void Load(string url) => Console.WriteLine($"load {url}");

        public void LoadRawString(string html) => Console.WriteLine($"html {html}");

        private void Resize(Size size)
        {
            Size = size;
            Console.WriteLine($"size {size.Width}x{size.Height}");
        }

        public void WaitForClose()
        {
            // A centred window is placed on a 1920x1080 screen.
            if (Centered)
                Location = new Point((1920 - Size.Width) / 2, (1080 - Size.Height) / 2);
            Console.WriteLine($"shown '{Title}' {Size.Width}x{Size.Height} at {Location.X},{Location.Y}");
            WindowCreated?.Invoke(this, EventArgs.Empty);

            while (true)
            {
                var line = Console.ReadLine();
                var words = (line ?? "close").Split(' ');
                if (words[0] == "size")
                {
                    Resize(new Size(int.Parse(words[1]), int.Parse(words[2])));
                    WindowSizeChangedHandler?.Invoke(this, Size);
                }
                else if (words[0] == "move")
                {
                    Location = new Point(int.Parse(words[1]), int.Parse(words[2]));
                    Console.WriteLine($"position {Location.X},{Location.Y}");
                    WindowLocationChangedHandler?.Invoke(this, Location);
                }
                // Closing may be cancelled by a handler, but not once the input has ended.
                else if (words[0] == "close" && (WindowClosing?.Invoke(this, EventArgs.Empty) != true || line == null))
                {
                    Console.WriteLine("closed");
                    return;
                }
            }
        }
    }
}
