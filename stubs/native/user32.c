/* Stand-in for user32's SetProcessDPIAware under Mono on Linux (found as libuser32.so beside the
   exe): there is no DPI virtualization to leave, so it always succeeds. */
int SetProcessDPIAware(void)
{
    return 1;
}
