namespace ZentaNex.DesktopBlazor;
