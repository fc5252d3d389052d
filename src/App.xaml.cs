/*
 * Declares the WPF application class, whose constructor adds nothing beyond the base.
 */
using System.Windows;

namespace DaldaRen
{
    public partial class App : Application
    {
        public App() : base() { }
    }
}
