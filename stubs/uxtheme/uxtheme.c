/* Stands in for Windows' uxtheme.dll under Mono (mapped by ObbeRa.ExcelAddIn.dll.config): the
   add-in's side pane calls SetWindowTheme on its tree; there are no visual styles to set here, so
   it reports success (S_OK). */
int SetWindowTheme(void *window, const void *subAppName, const void *subIdList)
{
    return 0;
}
