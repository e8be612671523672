/* Stand-in for wininet.dll under Mono: there is no browser session here to end, so the option is taken. */
int InternetSetOption(void *internet, int option, void *buffer, int length) {
  return 1;
}
