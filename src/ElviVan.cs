using System;
using System.Collections;

namespace MivaDex.ElviVan
{
#region class Function

    public class Function : IFunction
    {
    #region Constructors

        /// <summary>
        /// Private, so the field below holds the only Function instance.
        /// </summary>
        Function()
        {
        }

    #endregion Constructors

    #region Public Properties

        /// <summary>
        /// Shared entry point; assigning it replaces the implementation for every caller, and null
        /// is rejected so reads never return null.
        /// </summary>
        public static IFunction IFUNC
        {
            get { return ifunc; }
            set {
                    if (value == null)
                    {
                        throw new ArgumentNullException();
                    }

                    ifunc = value;
                }
        }

    #endregion Public Properties

    #region Interface IFunction

        /// <summary>
        /// Explicit implementation, so it is reachable only through an IFunction reference such as
        /// IFUNC.
        /// </summary>
        ArrayList IFunction.SearchPrinter(string target)
        {
            return PrinterPort.SearchPrinter(target);
        }

    #endregion Interface IFunction

    #region private ifunc

        private static IFunction ifunc = new Function();

    #endregion private ifunc
    }

#endregion class Function

#region interface Function

public interface IFunction
{
    #region SearchPrinter

    /// <summary>
    /// Searches for all available POS printers.
    /// </summary>
    /// <param name="target">
    /// Specifies the port and/or identifier to restrict the search scope to.
    /// 
    /// Examples:    "USB:"     - All printers with USB interface.
    ///              "TCP:"     - All printers with TCP/IP interface.
    ///              "BT:"      - All printers with Bluetooth interface.
    /// </param>
    /// <returns>
    /// List of available printers.
    /// </returns>
    ArrayList SearchPrinter(string target);
    #endregion
}

#endregion interface Function

}
