/*
 * Installs the plugin folder under the common VST2 directory from two embedded resources, and only
 * runs with the host closed and a machine-wide mutex held. Main checks the host, asks for
 * confirmation, takes the mutex, checks the host again and then calls Install. Install stages and
 * verifies the files beside the VST2 folder, swaps them in by directory moves and restores the old
 * folder if the swap fails. It returns 0 on success, 1 on cancel and 2 on any error.
 */
using System; using System.Diagnostics; using System.IO; using System.Linq; using System.Reflection; using System.Runtime.InteropServices; using System.Text; using System.Threading; using System.Windows.Forms;
static class Setup{
 /// <summary>
 /// The order of Files matters, because Payload maps index 0 to the plugin resource and any other
 /// index to the engine resource.
 /// </summary>
 internal const string Release="0.1.3",Marker="ark-piano.version",Product="BRASATO.ArkPiano.VST2.41524B50";static readonly string[] Files={"Ark Piano.dll","ArkPiano.Engine.bin"};
 [STAThread]static int Main(){Application.EnableVisualStyles();
try{if(!Environment.Is64BitOperatingSystem)throw new InvalidOperationException("O Ark Piano precisa de Windows de 64 bits.");if(HostOpen())throw new InvalidOperationException("Salve seu projeto e feche o FL Studio antes de executar o instalador. Nenhuma alteração foi feita.");var vst=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),"VST2");var plugin=Path.Combine(vst,"Ark Piano");if(MessageBox.Show("Instalar ou atualizar o Ark Piano "+Release+" (VST2 x64)?\n\n"+plugin+"\n\nA instalação usa o mesmo nome e local nas próximas versões.","Ark Piano",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK)return 1;
// WaitOne(0) does not wait. An abandoned mutex counts as acquired, so an installer that died never
// blocks later runs.
bool first;using(var mutex=new Mutex(false,@"Global\BRASATO.ArkPiano.Setup")){try{first=mutex.WaitOne(0);}catch(AbandonedMutexException){first=true;}if(!first)throw new InvalidOperationException("Já existe outra instalação do Ark Piano em andamento.");
// The host is checked again because it could have been started while the dialog was open.
try{if(HostOpen())throw new InvalidOperationException("Feche o FL Studio e execute o instalador novamente.");Install(vst,Release);}finally{mutex.ReleaseMutex();}}
MessageBox.Show("Ark Piano "+Release+" instalado.\n\nNo FL Studio, abra Options > Manage plugins, marque Verify plugins e clique em Find installed plugins. Nas atualizações, marque também Rescan previously verified plugins.\n\nO Ark Piano fica entre os instrumentos. Se você adicionou a pasta dist no teste manual, retire aquele caminho da busca para não listar duas cópias.","Ark Piano",MessageBoxButtons.OK,MessageBoxIcon.Information);return 0;}
catch(Exception ex){MessageBox.Show(ex.Message,"Instalação do Ark Piano não concluída",MessageBoxButtons.OK,MessageBoxIcon.Warning);return 2;}}
 /// <summary>
 /// Each Process is disposed at once because only the count is used, and the search stops at the
 /// first name that has a running process.
 /// </summary>
 static bool HostOpen(){foreach(var name in new[]{"FL","FL64","FL64Portable","ilbridge","ilbridge64","PluginScanner","PluginManager","FL Studio"}){var ps=Process.GetProcessesByName(name);foreach(var p in ps)p.Dispose();if(ps.Length!=0)return true;}return false;}
/// <summary>
/// A missing resource throws before anything on disk is changed.
/// </summary>
static byte[] Payload(int i){using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(i==0?"payload.plugin":"payload.engine")){if(s==null)throw new InvalidOperationException("Este instalador está incompleto.");using(var ms=new MemoryStream()){s.CopyTo(ms);return ms.ToArray();}}}
 /// <summary>
 /// The release string is parsed first, so a malformed version fails before the folder is
 /// inspected.
 /// </summary>
 internal static void Install(string vst,string release){Version version=new Version(release);string target=Path.Combine(vst,"Ark Piano");bool updating=Directory.Exists(target);
 // Nunca toma posse de uma pasta alheia nem troca o conteúdo ainda em uso. O marcador do instalador precede qualquer mudança; cópia reconhecida exige bytes idênticos.
 if(updating){if((File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0)throw new IOException("A pasta do Ark Piano é um atalho. Nada foi substituído.");if(Directory.GetFileSystemEntries(target).Any(p=>!Files.Concat(new[]{Marker}).Contains(Path.GetFileName(p),StringComparer.OrdinalIgnoreCase)||Directory.Exists(p)||(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0))throw new IOException("A pasta do Ark Piano tem arquivos que este instalador não gerencia. Nada foi substituído.");
 // With no marker, every managed file must exist and match its payload byte for byte. A marker
 // must hold exactly two lines, Product and a parseable version. An equal version passes, so the
 // same release can be reinstalled.
 string marker=Path.Combine(target,Marker);if(!File.Exists(marker)){if(!Files.Select((f,i)=>File.Exists(Path.Combine(target,f))&&File.ReadAllBytes(Path.Combine(target,f)).SequenceEqual(Payload(i))).All(x=>x))throw new IOException("Já existe uma cópia do Ark Piano que este instalador não reconhece. Nada foi substituído.");}else{var oldid=File.ReadAllLines(marker);Version old;if(oldid.Length!=2||oldid[0]!=Product||!Version.TryParse(oldid[1],out old))throw new IOException("A instalação existente não pôde ser identificada. Nada foi substituído.");if(old>version)throw new InvalidOperationException("Já existe uma versão mais nova. Nada foi substituído.");}}
// The stage and backup folders share the parent of VST2, so the directory moves stay on one
// volume.
Directory.CreateDirectory(vst);string parent=Directory.GetParent(Path.GetFullPath(vst)).FullName;
// Tudo é preparado fora da busca do FL. O diretório do plug-in aparece por uma troca única; a versão anterior é removida só depois dela.
string stage=Path.Combine(parent,".BRASATO-ArkPiano-stage-"+Guid.NewGuid().ToString("N")),backup=Path.Combine(parent,".BRASATO-ArkPiano-backup-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);bool moved=false;try{
// Each file is read back, so a short or corrupt write stops the install before the live folder
// changes.
for(var i=0;i<Files.Length;i++){string tmp=Path.Combine(stage,Files[i]);var bytes=Payload(i);File.WriteAllBytes(tmp,bytes);if(!File.ReadAllBytes(tmp).SequenceEqual(bytes))throw new IOException("Falha na verificação dos arquivos gravados.");}
// The marker is written after the payloads. If the move of stage to target fails, the backup is
// moved back. If that also fails, the error names the backup path, and the backup is kept because
// Clean(backup) is skipped.
File.WriteAllLines(Path.Combine(stage,Marker),new[]{Product,release},new UTF8Encoding(false));if(updating){Directory.Move(target,backup);moved=true;}try{Directory.Move(stage,target);}catch{if(moved)try{Directory.Move(backup,target);}catch(Exception restore){throw new IOException("Não foi possível restaurar a pasta anterior. A cópia foi preservada em "+backup,restore);}throw;}Clean(backup);}finally{Clean(stage);}}
 /// <summary>
 /// Only the managed names are deleted and the folder is removed without recursion, so a folder
 /// holding anything else stays. IO and access errors are ignored, so cleanup never replaces the
 /// install result.
 /// </summary>
 static void Clean(string folder)
{if(!Directory.Exists(folder))return;try{foreach(var file in Files.Concat(new[]{Marker})){var path=Path.Combine(folder,file);if(File.Exists(path))File.Delete(path);}Directory.Delete(folder,false);}catch(IOException){}catch(UnauthorizedAccessException){}}}
