namespace MelmeVel {
    // Globals names these types only; nothing calls a member of them.
    internal abstract class Provider {
    }

    internal class PrimaryProvider : Provider {
    }

    internal class SecondaryProvider : Provider {
    }

    internal class AppServices {
    }
}
