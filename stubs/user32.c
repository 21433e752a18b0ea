/*
 * Заглушка user32.dll для запуска reregister не под Windows (Mono ищет user32.dll
 * как libuser32.so рядом с exe). Только ShowWindow: окна консоли, которое нужно
 * скрыть, здесь нет, поэтому возвращается 0, как ShowWindow для невидимого окна.
 */
int ShowWindow(void *hWnd, int nCmdShow)
{
    (void)hWnd;
    (void)nCmdShow;
    return 0;
}
