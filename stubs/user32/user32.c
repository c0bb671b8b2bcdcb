/* Plain stand-in for the Windows window functions of user32.dll that PastelCompanies.CompaniesClass
   imports, mapped to it by PastelCompanies.dll.config under Mono. There is no Windows desktop here:
   FindWindow finds no window (0), and the others change nothing. */

int FindWindow(const char *className, const char *windowName)
{
    return 0;
}

void *SetForegroundWindow(int hWnd)
{
    return 0;
}

int ShowWindowAsync(int hWnd, int nCmdShow)
{
    return 0;
}

int IsIconic(int hWnd)
{
    return 0;
}
