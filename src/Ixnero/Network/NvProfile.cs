/*
 * Applies a fixed set of NVIDIA driver settings to the driver profile that covers the Fortnite
 * executable, reports whether they are in place, and undoes them. NVAPI is loaded lazily through
 * its query-interface entry point, and every driver call then runs inside WithSession, which opens
 * a session, loads the stored settings, runs the body and then destroys the session, all under one
 * lock. Apply and Revert share state through Backup: Apply first records whether it created the
 * profile and each setting's prior value, and Revert reads those records to delete the profile or
 * restore each setting, then clears them.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Ixnero
{
    // Perfil do Fortnite no driver NVIDIA.
    //
    // Este componente fala direto com o driver de vídeo, pela NVAPI. O que ligamos aqui
    // são escolhas do painel da NVIDIA que afetam como o jogo renderiza:
    //
    //   Gerenciamento de energia: desempenho máximo
    //   Modo de baixa latência: ligado
    //   V-Sync: desligado
    //   Filtragem de textura: desempenho
    //   Taxa de atualização preferida: a mais alta
    //
    // Nenhum expõe outro processo, nenhum lê memória do jogo, nenhum cria handle de processo:
    // é configuração de driver, o mesmo que o painel de controle da NVIDIA faz.
    public static class NvProfile
    {
        /// <summary>
        /// Matched against the executables the driver already knows, and also added as the
        /// application of a newly created profile.
        /// </summary>
        public const string FortniteExe = "FortniteClient-Win64-Shipping.exe";
        /// <summary>
        /// Name given to a profile created here; Revert finds that profile again by this exact
        /// name, so profiles made earlier under another name would not be found.
        /// </summary>
        private const string OurProfile = "Fortnite (Hippo Optimizer)";

        /// <summary>
        /// One driver setting to enforce: Id is the driver's setting key, Value the 32-bit value
        /// written to it, and Name a readable label.
        /// </summary>
        public class Setting
        {
            public uint Id;
            public uint Value;
            public string Name;
        }

        /// <summary>
        /// Checked in this order by State, written by Apply and restored by Revert; each Id also
        /// forms a Backup key, e.g. 0x007ba09e gives "NVDRS|007BA09E".
        /// </summary>
        public static readonly Setting[] Targets = new[]
        {
            // gerenciamento de energia no desempenho máximo
            new Setting { Id = 0x1057eb71u, Value = 0x00000001u, Name = "Gerenciamento de energia: desempenho máximo" },
            // modo de baixa latência ligado
            new Setting { Id = 0x007ba09eu, Value = 0x00000001u, Name = "Modo de baixa latência: ligado" },
            // qualidade de textura em desempenho
            new Setting { Id = 0x00ce2691u, Value = 0x00000014u, Name = "Filtragem de textura: alto desempenho" },
            // preferir a frequência máxima que a tela suportar
            new Setting { Id = 0x0064b541u, Value = 0x00000001u, Name = "Taxa de atualização preferida: a mais alta" },
            // V-Sync desligado
            new Setting { Id = 0x00a879cfu, Value = 0x08416747u, Name = "Sincronização vertical (V-Sync): desligada" },
        };

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryW(string name);
        [DllImport("kernel32", ExactSpelling = true, CharSet = CharSet.Ansi)]
        static extern IntPtr GetProcAddress(IntPtr h, string name);

        /// <summary>
        /// Signatures for functions fetched by numeric id through nvapi_QueryInterface; all use the
        /// C calling convention, and structures travel as byte arrays laid out by hand.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr QueryInterface(uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FNoArgs();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FSessionOut(out IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FSession(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FFindApp(IntPtr session, [In] byte[] appName, out IntPtr profile, [In, Out] byte[] app);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FFindProfile(IntPtr session, [In] byte[] name, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FCreateProfile(IntPtr session, [In, Out] byte[] info, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FProfile(IntPtr session, IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FCreateApp(IntPtr session, IntPtr profile, [In, Out] byte[] app);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FSetSetting(IntPtr session, IntPtr profile, [In, Out] byte[] setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FGetSetting(IntPtr session, IntPtr profile, uint id, [In, Out] byte[] setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FDelSetting(IntPtr session, IntPtr profile, uint id);

        /// <summary>
        /// Driver status codes: zero is success, and the negative values are the failures the
        /// callers branch on.
        /// </summary>
        const int OK = 0;
        const int SETTING_NOT_FOUND = -160;
        const int PROFILE_NOT_FOUND = -163;
        const int EXECUTABLE_NOT_FOUND = -166;
        const int INCOMPATIBLE_STRUCT_VERSION = -9;

        // Textos são blocos de 4096 bytes em UTF-16.
        private const int STR = 4096;
        /// <summary>
        /// Version-1 setting block: version word at 0, name block at 4, so OFF_ID = 4100, OFF_TYPE
        /// = 4104, OFF_LOC = 4108 and OFF_ISPREDEF = 4112.
        /// </summary>
        private const int SETTING_SIZE = 12320;     // v1
        private const int OFF_ID = STR + 4;
        private const int OFF_TYPE = OFF_ID + 4;
        private const int OFF_LOC = OFF_TYPE + 4;
        private const int OFF_ISPREDEF = OFF_LOC + 4;
        /// <summary>
        /// Offset of the current value, read by Get and written by Set.
        /// </summary>
        private const int OFF_CUR = 8220;
        private const int PROFILE_SIZE = 4116;      // v1

        /// <summary>
        /// tried and ok cache the first load attempt, so a failed load is not retried in this
        /// process; L guards that and also serialises every session.
        /// </summary>
        private static bool tried, ok;
        static readonly object L = new object();
        /// <summary>
        /// Bound once by Available and usable only after it has returned true.
        /// </summary>
        static QueryInterface qi;
        static FSessionOut createSession; static FSession destroySession, loadSettings, saveSettings;
        static FFindApp findApp; static FFindProfile findProfile; static FCreateProfile createProfile;
        static FProfile deleteProfile; static FCreateApp createApp;
        static FSetSetting setSetting; static FGetSetting getSetting; static FDelSetting delSetting;

        /// <summary>
        /// Resolves a function by id; a missing id throws, which Available catches and turns into
        /// ok = false.
        /// </summary>
        static T Fn<T>(uint id) where T : class
        {
            IntPtr p = qi(id);
            if (p == IntPtr.Zero) throw new Exception("Função 0x" + id.ToString("X8") + " não existe neste driver.");
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        /// <summary>
        /// Loads NVAPI and binds every function on first access under the lock; later accesses
        /// return the cached result.
        /// </summary>
        public static bool Available
        {
            get
            {
                lock (L)
                {
                    if (tried) return ok;
                    // Set before the attempt so every exit, including an exception, counts as
                    // done.
                    tried = true;
                    try
                    {
                        // Picks the library matching the process bitness.
                        IntPtr lib = LoadLibraryW(Environment.Is64BitProcess ? "nvapi64.dll" : "nvapi.dll");
                        if (lib == IntPtr.Zero) return ok = false;
                        IntPtr p = GetProcAddress(lib, "nvapi_QueryInterface");
                        if (p == IntPtr.Zero) return ok = false;
                        qi = (QueryInterface)Marshal.GetDelegateForFunctionPointer(p, typeof(QueryInterface));

                        // Initialization must succeed before the other functions are resolved; a
                        // nonzero status is logged and the driver is treated as absent.
                        var init = Fn<FNoArgs>(0x0150E828u);
                        int st = init();
                        if (st != OK) { Log.Write("NVAPI: Initialize = " + st); return ok = false; }

                        createSession = Fn<FSessionOut>(0x0694d52eu);
                        destroySession = Fn<FSession>(0xdad9cff8u);
                        loadSettings = Fn<FSession>(0x375dbd6bu);
                        saveSettings = Fn<FSession>(0xfcbc7e14u);
                        findApp = Fn<FFindApp>(0xeee566b2u);
                        findProfile = Fn<FFindProfile>(0x7e4a9a0bu);
                        createProfile = Fn<FCreateProfile>(0xcc176068u);
                        deleteProfile = Fn<FProfile>(0x17093206u);
                        createApp = Fn<FCreateApp>(0x4347a9deu);
                        setSetting = Fn<FSetSetting>(0x577dd202u);
                        getSetting = Fn<FGetSetting>(0x73bf8338u);
                        delSetting = Fn<FDelSetting>(0xe4a26362u);
                        return ok = true;
                    }
                    catch (Exception ex) { Log.Write("NVAPI indisponível: " + ex.Message); return ok = false; }
                }
            }
        }

        static void Check(int st, string what)
        {
            // Turns any nonzero status into an exception naming the step and the code.
            if (st != OK) throw new Exception("Driver NVIDIA recusou (" + what + ", código " + st + ").");
        }

        /// <summary>
        /// Builds a fixed 4096-byte UTF-16 block; at most 4094 bytes are copied, so the last two
        /// stay zero as a terminator. "Fortnite" fills 16 bytes and the rest is zero; null gives an
        /// all-zero block.
        /// </summary>
        static byte[] Str(string s)
        {
            var b = new byte[STR];
            var src = Encoding.Unicode.GetBytes(s ?? string.Empty);
            Buffer.BlockCopy(src, 0, b, 0, Math.Min(src.Length, STR - 2));
            return b;
        }
        static uint U32(byte[] b, int off) { return BitConverter.ToUInt32(b, off); }
        static void W32(byte[] b, int off, uint v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, off, 4); }
        /// <summary>
        /// Packs the structure size into the low 16 bits and the version above them: Ver(12320, 1)
        /// = 12320 + 65536 = 77856.
        /// </summary>
        static uint Ver(int size, int v) { return (uint)(size | (v << 16)); }

        /// <summary>
        /// Checks Available, opens a session and loads the stored settings before body runs;
        /// destroySession runs in finally with its own errors swallowed, so the body's exception is
        /// the one that propagates. Changes persist only if body calls saveSettings.
        /// </summary>
        static T WithSession<T>(Func<IntPtr, T> body)
        {
            if (!Available) throw new Exception("Placa NVIDIA não encontrada.");
            lock (L)
            {
                IntPtr s;
                Check(createSession(out s), "abrir sessão");
                try
                {
                    Check(loadSettings(s), "carregar perfis");
                    return body(s);
                }
                finally { try { destroySession(s); } catch { } }
            }
        }

        // Localiza o perfil que o driver usa para o Fortnite, pelo aplicativo que ele conhece.
        // created: o perfil foi criado agora.
        static IntPtr FortniteProfile(IntPtr s, bool create, out bool created)
        {
            created = false;
            var name = Str(FortniteExe);
            // O driver confere a versão da estrutura. Tenta da mais nova para a mais antiga;
            // uma versão desconhecida faz a chamada falhar com código de erro.
            foreach (var v in AppVersions)
            {
                var app = new byte[v[0]];
                W32(app, 0, Ver(v[0], v[1]));
                IntPtr prof;
                // On success prof is whichever profile already lists the executable.
                int r = findApp(s, name, out prof, app);
                if (r == OK) return prof;
                if (r == INCOMPATIBLE_STRUCT_VERSION) continue;
                // EXECUTABLE_NOT_FOUND ends the search and falls through to the named profile,
                // other codes throw; if every version is rejected the loop falls through as well.
                if (r != EXECUTABLE_NOT_FOUND) Check(r, "achar o Fortnite");
                break;
            }

            IntPtr old;
            // A profile with our name is reused even if it does not list the executable.
            if (findProfile(s, Str(OurProfile), out old) == OK) return old;
            // State and Revert pass create = false and get IntPtr.Zero here, meaning nothing to
            // check or undo.
            if (!create) return IntPtr.Zero;

            // Version-1 profile info: version word at 0, name block at 4, the rest zero.
            var info = new byte[PROFILE_SIZE];
            W32(info, 0, Ver(PROFILE_SIZE, 1));
            Buffer.BlockCopy(Str(OurProfile), 0, info, 4, STR);
            IntPtr pr;
            Check(createProfile(s, info, out pr), "criar perfil");
            int rc = 0;
            // Adds the executable to the new profile, trying each structure version newest first
            // and stopping at the first answer that is not a version mismatch.
            foreach (var v in AppVersions)
            {
                var app = new byte[v[0]];
                W32(app, 0, Ver(v[0], v[1]));
                // Executable name at offset 8, then "Fortnite" in the block right after it at
                // 4104.
                Buffer.BlockCopy(Str(FortniteExe), 0, app, 8, STR);
                Buffer.BlockCopy(Str("Fortnite"), 0, app, OFF_TYPE, STR);
                rc = createApp(s, pr, app);
                if (rc != INCOMPATIBLE_STRUCT_VERSION) break;
            }
            // rc holds the last status; if all three versions were rejected it is -9 and this
            // throws.
            Check(rc, "adicionar o Fortnite ao perfil");
            created = true;
            return pr;
        }
        /// <summary>
        /// {structure size, version} pairs for the application structure, newest first; Ver(20492,
        /// 4) = 282636.
        /// </summary>
        static readonly int[][] AppVersions = new[] { new[] { 20492, 4 }, new[] { 16396, 3 }, new[] { 12296, 1 } };

        /// <summary>
        /// Returns false only when the driver has no value for the id; other errors throw.
        /// inProfile is true when the location field is zero, predefined when its flag is nonzero.
        /// </summary>
        static bool Get(IntPtr s, IntPtr prof, uint id, out uint value, out bool inProfile, out bool predefined)
        {
            value = 0; inProfile = false; predefined = false;
            var b = new byte[SETTING_SIZE];
            W32(b, 0, Ver(SETTING_SIZE, 1));
            int r = getSetting(s, prof, id, b);
            if (r == SETTING_NOT_FOUND) return false;
            Check(r, "ler configuração");
            value = U32(b, OFF_CUR);
            inProfile = U32(b, OFF_LOC) == 0u;
            predefined = U32(b, OFF_ISPREDEF) != 0u;
            return true;
        }

        /// <summary>
        /// Fresh version-1 block with id, type 0 and the value, every other field zero; the change
        /// stays in the session until saveSettings.
        /// </summary>
        static void Set(IntPtr s, IntPtr prof, uint id, uint value)
        {
            var b = new byte[SETTING_SIZE];
            W32(b, 0, Ver(SETTING_SIZE, 1));
            W32(b, OFF_ID, id);
            W32(b, OFF_TYPE, 0u);
            W32(b, OFF_CUR, value);
            Check(setSetting(s, prof, b), "gravar configuração");
        }

        /// <summary>
        /// NA when the driver is missing or any call throws; NotApplied when no profile exists or
        /// any target is absent or differs; Applied only when every target matches.
        /// </summary>
        public static OpState State()
        {
            if (!Available) return OpState.NA;
            try
            {
                return WithSession(s =>
                {
                    bool created;
                    IntPtr prof = FortniteProfile(s, false, out created);
                    if (prof == IntPtr.Zero) return OpState.NotApplied;
                    foreach (var t in Targets)
                    {
                        uint v; bool inP, pre;
                        if (!Get(s, prof, t.Id, out v, out inP, out pre) || v != t.Value) return OpState.NotApplied;
                    }
                    return OpState.Applied;
                });
            }
            catch (Exception ex) { Log.Write("NVAPI estado: " + ex.Message); return OpState.NA; }
        }

        public static void Apply()
        {
            WithSession(s =>
            {
                bool created;
                IntPtr prof = FortniteProfile(s, true, out created);
                // Lets Revert delete the whole profile instead of restoring single settings.
                if (created) Backup.Keep("NVDRS|created", "1");
                foreach (var t in Targets)
                {
                    uint cur; bool inP, pre;
                    bool had = Get(s, prof, t.Id, out cur, out inP, out pre);
                    // Only a value set in this profile and not predefined is kept as the user's,
                    // e.g. a current 20 becomes "user:20"; anything else becomes "default", which
                    // Revert undoes by deleting the setting.
                    Backup.Keep("NVDRS|" + t.Id.ToString("X8"), had && inP && !pre ? "user:" + cur : "default");
                    // Writes only when the setting is missing or differs.
                    if (!had || cur != t.Value) Set(s, prof, t.Id, t.Value);
                }
                // Saves every change of this session at once; if an earlier step throws, nothing
                // from this session is saved.
                Check(saveSettings(s), "salvar perfis");
                Log.Write("NVIDIA: perfil do Fortnite no modo competitivo");
                return true;
            });
        }

        // Volta de como era. Se o perfil foi criado por nós, ele some inteiro.
        public static void Revert()
        {
            WithSession(s =>
            {
                bool created;
                IntPtr prof = FortniteProfile(s, false, out created);
                // Nothing to undo; the Backup records are then left in place.
                if (prof == IntPtr.Zero) return true;
                string v;
                // The profile is found again by our name and deleted only if present, so a missing
                // one is not an error.
                if (Backup.TryGet("NVDRS|created", out v))
                {
                    IntPtr p;
                    if (findProfile(s, Str(OurProfile), out p) == OK) Check(deleteProfile(s, p), "apagar perfil");
                }
                else
                {
                    foreach (var t in Targets)
                    {
                        string was;
                        // Targets without a record are left untouched.
                        if (!Backup.TryGet("NVDRS|" + t.Id.ToString("X8"), out was)) continue;
                        // Parses the decimal after the five-character prefix: "user:20" restores
                        // 20.
                        if (was.StartsWith("user:")) Set(s, prof, t.Id, uint.Parse(was.Substring(5)));
                        else { int r = delSetting(s, prof, t.Id); if (r != OK && r != SETTING_NOT_FOUND) Check(r, "restaurar configuração"); }
                    }
                }
                Check(saveSettings(s), "salvar perfis");
                // Records are cleared only after the save succeeds, so a failed revert can run
                // again with the same backups.
                foreach (var t in Targets) Backup.Remove("NVDRS|" + t.Id.ToString("X8"));
                Backup.Remove("NVDRS|created");
                Log.Write("NVIDIA: perfil do Fortnite restaurado");
                return true;
            });
        }
    }
}
