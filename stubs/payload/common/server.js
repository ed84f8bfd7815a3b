// Sample payload: stands for the AirPoint server script, another product's build, not part of this repository.
