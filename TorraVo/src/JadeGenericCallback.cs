namespace TorraVo
{
	unsafe public delegate int JadeGenericCallback(DskHandle* __unnamed000, void* pParam);
}
