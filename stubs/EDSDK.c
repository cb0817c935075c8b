/* Stand-in for the camera SDK's EDSDK.dll: there is no camera, so EdsGetEvent has no event to
   fetch and returns 0 (no error). */
unsigned int EdsGetEvent(void)
{
	return 0;
}
