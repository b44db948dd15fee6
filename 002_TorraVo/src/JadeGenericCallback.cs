namespace TorraVo
{
	unsafe internal delegate int JadeGenericCallback(DskHandle* __unnamed000, void* pParam);
}
