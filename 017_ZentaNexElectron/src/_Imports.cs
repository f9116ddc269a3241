/*
 * Declares an empty class whose protected method returns immediately.
 */
namespace ZentaNex.Electron;

public class _Imports {
    protected void Execute() {
        return;
    }
}
