namespace HexLoader
{
	public interface ILoopbackTesterMachine
	{
		void Run();

		bool finished
		{
			get;
		}

		bool successful
		{
			get;
		}

		bool timeout
		{
			get;
		}
		event ParamLessDelegate OnFinishedEvent;
	}

	/// <summary>
	/// Not the same type as TortaDex.ParamLessDelegate, despite identical signature.
	/// </summary>
	public delegate void ParamLessDelegate();
}
