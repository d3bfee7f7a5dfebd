using DeathCore;
