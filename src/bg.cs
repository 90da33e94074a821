using System.IO;
using System.Windows.Forms;

namespace Ixnero
{
    /// <summary>App que pode rodar aberto em segundo plano.</summary>
    public class BgApp
    {
        public string Exe, Name, Path, Company, Keep;
        public long Ram;
        public int Count;
        public bool Window;
        public bool UserKeep; // se Verdadeiro, o boost NÃO fecha nunca
        public bool Villain;  // bomba de CPU (empresa/nome conhecido)
        /// <summary>
        /// Text explaining why the app is a Villain; goes with that flag.
        /// </summary>
        public string VillainWhy;
    }
}
