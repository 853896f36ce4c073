/*
 * Declares a single integer constant, ErrorFailed, with the value -1.
 */
namespace MivaDex.ElviVan {
    public static class StarResultCode {
        public const int ErrorFailed = -1;
    }
}
