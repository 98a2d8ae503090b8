/*
 * Stand-in for the two advapi32 CryptoAPI calls in PrineLix/src/Clasess/TestImport.cs, which
 * Linux lacks. Built as libadvapi32.so beside the tests. It hands out a context and, like a licence
 * service that cannot be reached, never confirms the CryptoPro licence.
 */
int CryptAcquireContext(void **hProv, const char *container, const char *provider, int provType, unsigned flags)
{
	*hProv = (void *)1;
	return 1;
}

int CryptGetProvParam(void *hProv, int param, char *data, int *dataLen, int flags)
{
	return 0;
}
