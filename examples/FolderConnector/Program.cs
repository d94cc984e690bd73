/*
 * Lists a folder's files as import items and, through Program.Main, runs the connector from the
 * console in the same order a host would call it. Connect reads the "folder" property and keeps
 * the sorted file paths. It returns the folder as the data-source reference, and CheckItem and
 * LoadItem join that reference with each item's Id to rebuild the path. FirstItem resets a cursor
 * that NextItem advances until the list ends or a break is signalled. Main sets the property and
 * the callbacks, then initializes, connects, checks and loads every item, disconnects and
 * uninitializes.
 */
using System;
using System.IO;
using Mivomex.Trip.ConnectorFramework;

namespace FolderConnector
{
    /// <summary>
    /// Lists the files of the folder named by the "folder" connector property as import items.
    /// </summary>
    public class FolderImportConnector : ImportConnector
    {
        /// <summary>
        /// Full paths from Directory.GetFiles; null until Connect runs and again after Disconnect.
        /// </summary>
        private string[] m_files;
        /// <summary>
        /// Index of the file NextItem returns next; FirstItem sets it back to 0.
        /// </summary>
        private int m_nNext;

        public override Object Connect(bool active)
        {
            string folder = GetConnectorProperty( "folder" );
            // An unset property and a missing directory give the same error, and the message ends
            // with the folder as it was given.
            if( folder == null || !Directory.Exists( folder ) ) {
                ThrowError( ConnectorReturnCode.NotFound, "Folder not found: " + folder );
            }
            m_files = Directory.GetFiles( folder );
            // Sorting keeps the item order the same from run to run, since Directory.GetFiles
            // gives no fixed order.
            Array.Sort( m_files );
            LogDebug( "Connected to " + folder + ", " + m_files.Length + " files" );
            // This becomes dsref for every later call, and CheckItem and LoadItem cast it back to
            // string, so it must stay the folder path.
            return folder;
        }

        public override void Disconnect(Object dsref)
        {
            m_files = null;
        }

        public override ImportItem FirstItem(Object dsref)
        {
            m_nNext = 0;
            return NextItem( dsref );
        }

        public override ImportItem NextItem(Object dsref)
        {
            // A break ends the walk the same way as the end of the list, by returning null to the
            // caller's loop.
            if( IsBreakSignalled || m_nNext >= m_files.Length ) {
                return null;
            }
            // The index is used and then advanced, so with 3 files NextItem returns indices 0, 1
            // and 2, then null.
            FileInfo info = new FileInfo( m_files[m_nNext++] );
            // The Id holds only the file name, so the folder must come back in through dsref.
            ImportItem item = new ImportItem( info.Name );
            item.Timestamp = info.LastWriteTimeUtc;
            // The checksum is the size as a decimal string: a 1234-byte file gives "1234".
            item.Checksum = info.Length.ToString();
            return item;
        }

        /// <summary>
        /// An item is current while its file still exists with the size kept as its checksum.
        /// </summary>
        public override int CheckItem(Object dsref, ImportItem item)
        {
            FileInfo info = new FileInfo( Path.Combine( (string)dsref, item.Id ) );
            if( !info.Exists || info.Length.ToString() != item.Checksum ) {
                return SetError( ConnectorReturnCode.BrokenItem, "File changed or removed: " + item.Id );
            }
            return SetError( ConnectorReturnCode.Success, "" );
        }

        public override int LoadItem(Object dsref, ImportItem item)
        {
            ItemValue content = new ItemValue( "content" );
            using( FileStream stream = File.OpenRead( Path.Combine( (string)dsref, item.Id ) ) ) {
                content.SetData( stream );
            }
            item.AddValue( content );
            return SetError( ConnectorReturnCode.Success, "" );
        }
    }

    /// <summary>
    /// Does what the connector's host does: usage is FolderConnector FOLDER.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Set by the Ctrl+C handler and read by the break callback.
        /// </summary>
        private static bool s_bBreak;

        public static int Main(string[] args)
        {
            FolderImportConnector connector = new FolderImportConnector();
            // With no argument the current directory is listed.
            connector.SetConnectorProperty( "folder", args.Length > 0 ? args[0] : "." );
            connector.SetLogCallback( delegate( int loglevel, int errorcode, string msg, object userdata ) {
                Console.WriteLine( "log " + loglevel + " [" + errorcode + "] " + msg );
            }, null );
            Console.CancelKeyPress += delegate( object sender, ConsoleCancelEventArgs e ) {
                // Cancelling the default termination keeps the process running, so the loop stops
                // at the next item and still disconnects.
                e.Cancel = true;
                s_bBreak = true;
            };
            connector.SetCheckBreakCallback( delegate( object userdata ) { return s_bBreak; }, null );
            try {
                connector.InitializeConnector();
                Object dsref = connector.Connect( true );
                for( ImportItem item = connector.FirstItem( dsref ); item != null; item = connector.NextItem( dsref ) ) {
                    // LoadItem runs only when CheckItem returns 0, and any non-zero code skips the
                    // item without printing it.
                    if( connector.CheckItem( dsref, item ) != 0 || connector.LoadItem( dsref, item ) != 0 ) {
                        continue;
                    }
                    // Values[0] is the "content" value that LoadItem added.
                    byte[] data = (byte[])item.Values[0].Data;
                    Console.WriteLine( item.Id + "  " + item.Timestamp.ToString( "u" ) + "  checksum " + item.Checksum
                                       + "  content " + data.Length + " bytes" );
                }
                connector.Disconnect( dsref );
                return connector.UninitializeConnector();
            } catch( ConnectorException ex ) {
                // Any ConnectorException from the calls above ends the run with exit code 1.
                Console.WriteLine( "Error " + ex.Code + ": " + ex.Message );
                return 1;
            }
        }
    }
}
