/*
 * Delegate signature taking a handle and an untyped pointer, returning an int status.
 */
namespace TorraVo
{
	unsafe public delegate int JadeGenericCallback(DskHandle* pHandle, void* pParam);
}
